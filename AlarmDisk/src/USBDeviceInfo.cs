/*
 * Lists USB devices and names their vendor and product. USBScan loads a vendor and product table
 * from an embedded text resource. Scan then collects device ID strings from WMI or from SetupAPI,
 * and GetDeviceInfoFromString turns each string that starts with USB into a USBDeviceInfo. Setting
 * Vendor on that object extracts hexadecimal VID_ and PID_ values, which GetVendorName and
 * GetVendorProduct look up in the table. The constructor runs a None scan, which leaves DeviceList
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Management;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using AlarmDiskShared;

namespace AlarmDisk
{
	#region USBDeviceInfo Class

	// Define USBDeviceInfo, which we'll use to return data about each USB device.
	public class USBDeviceInfo
	{
		/// <summary>
		/// Raw vendor segment as set. The VID and PID stay zero unless the setter finds values it
		/// can parse.
		/// </summary>
		private String m_vendor = String.Empty;
		private short m_VID = 0;
		private short m_PID = 0;

		public USBDeviceType Type
		{
			get
			{
				// The hub type depends on the vendor text set by GetDeviceInfoFromString, either
				// ROOT_HUB or ROOT_HUB20; any other hub text maps to Other.
				if (TypeString == "HUB")
				{
					if (m_vendor == "ROOT_HUB")
						return USBDeviceType.USB_Hub;
					else if (m_vendor == "ROOT_HUB20")
						return USBDeviceType.USB_Hub_2;
					else
						return USBDeviceType.Other;
				}
				else if (TypeString == "DISK")
					return USBDeviceType.Disk;
				else if (TypeString == "USB")
					return USBDeviceType.USB_Device;
				else
					return USBDeviceType.Other;
			}
		}
		public String TypeString { get; set; }
		public String Vendor
		{
			get { return m_vendor; }
			set
			{ 
				if(value != String.Empty)
				{
					// Each &-separated piece is checked by its first four characters. For
					// "VID_1234&PID_0042", VendorID becomes 0x1234 (4660) and ProductID 0x42 (66).
					// A value that fails to parse keeps the previous ID.
					String[] vidPid = value.Split(new Char[]{'&'});
					foreach (String item in vidPid)
					{
						String strID = item.Substring(0, 4);
						if ("VID_" == strID)
						{
							try
							{
								m_VID = Convert.ToInt16(item.Substring(4), 16);
							}
							catch { }
						}
						else if ("PID_" == strID)
						{
							try
							{
								m_PID = Convert.ToInt16(item.Substring(4), 16);
							}
							catch { }
						}
					}
				}
				m_vendor = value;
			}
		}
		public String Product { get; set; }
		public String Other { get; set; }
		public short VendorID { get { return m_VID; } }
		public short ProductID { get { return m_PID; } }
		public override string ToString()
		{
			return ("Type: " + TypeString + "\r\nVendor: " + Vendor + "\r\nProduct: " + Product + "\r\nOther: " + Other);
		}
	}

	#endregion

	#region USBScan Class

	public class USBScan
	{
		private USBScanType m_scanType;

		public ObservableCollection<USBDeviceInfo> DeviceList { get { return m_deviceList; } }
		/// <summary>
		/// Filled by Scan, which clears it first each time.
		/// </summary>
		private ObservableCollection<USBDeviceInfo> m_deviceList = new ObservableCollection<USBDeviceInfo>();
		/// <summary>
		/// Maps vendor ID to vendor, and each vendor holds its products by product ID.
		/// ImportVendorListFile builds it once.
		/// </summary>
		private Dictionary<short, USBVendor> m_vendorList = new Dictionary<short, USBVendor>();

		public USBScan()
		{	
			ImportVendorListFile();
            Scan(USBScanType.None);
		}

		/// <summary>
		/// Skips everything up to the #start line, then reads entries. A line starting with # is
		/// skipped. A line without a leading tab is a vendor: a four-digit hex ID followed by its
		/// name. Tab-led lines are products of the last vendor read. Any exception, such as a
		/// duplicate ID or a bad hex field, ends the import and keeps what was loaded so far.
		/// </summary>
		private void ImportVendorListFile()
		{
			try
			{
				StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("AlarmDisk.Resources.usb_ids.txt"));
				String searchStr = "#start";
				while(!reader.EndOfStream)
				{
					if(reader.ReadLine() == searchStr)
					{
						char[] chID = new char[4];
						String nameStr = String.Empty;
						String productNameStr = String.Empty;
						short vendorID = 0;
						short productID = 0;
						while (!reader.EndOfStream)
						{
							//'#' MEANS COMMENT. IGNORE.
							if(reader.Peek() == '#')
								reader.ReadLine();
							// '\t' MEANS DEVICE DRIVER
							else if (reader.Peek() == '\t')
							{
								// Drops the tab; the next four characters are the product ID.
								reader.Read();
								Boolean moreProducts = true;
								while (moreProducts)
								{
									reader.ReadBlock(chID, 0, chID.Length);
									productID = Convert.ToInt16(new String(chID), 16);
									productNameStr = reader.ReadLine().Trim(); //In this case, trim empty space
									m_vendorList[vendorID].ProductList.Add(productID, new USBProduct(productID, productNameStr));
									// Another leading tab means another product of the same
									// vendor; that tab is consumed before the loop reads the ID.
									if (reader.Peek() != '\t')
										moreProducts = false;
									else
										reader.Read(); //Trim weird spacing
								}
							}
							else
							{
								reader.ReadBlock(chID, 0, chID.Length);
								vendorID = Convert.ToInt16(new String(chID), 16);
								nameStr = reader.ReadLine().Trim(); //Trim extra space
								m_vendorList.Add(vendorID, new USBVendor(vendorID, nameStr));
							}
						}
					}
				}
			}
			catch {}
		}

		/// <summary>
		/// Returns empty for null, and a fixed fallback text when the vendor ID is not in the
		/// table.
		/// </summary>
		public String GetVendorName(USBDeviceInfo device)
		{
			if (device != null)
			{
				if (m_vendorList.ContainsKey(device.VendorID))
					return m_vendorList[device.VendorID].Name;
				else
					return "Unknown Vendor";
			}
			else
				return String.Empty;
		}

		public String GetVendorProduct(USBDeviceInfo device)
		{
			if(device != null)
			{
				if (m_vendorList.ContainsKey(device.VendorID) && m_vendorList[device.VendorID].ProductList.ContainsKey(device.ProductID))
					return m_vendorList[device.VendorID].ProductList[device.ProductID].Name;
				else
					return "Unknown";
			}
			else
				return String.Empty;
		}

		// Get information about a USB device from its string
		private USBDeviceInfo GetDeviceInfoFromString(String deviceStr)
		{
			// Splits the ID on backslashes, dropping empty pieces so doubled backslashes count
			// once. It needs at least three pieces with the first starting USB; anything else
			// returns null. A first piece of exactly USB is a hub or plain device:
			// USB\ROOT_HUB20\x gives type HUB with vendor ROOT_HUB20, and USB\VID_1234&PID_0042\x
			// gives type USB. A longer first piece has its second piece split on & into type,
			// vendor, product and other.
			USBDeviceInfo info = null;
			try
			{
				String[] device = deviceStr.Split(new String[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
				if (device.Length > 2 && device[0].Length > 2 && device[0].Substring(0, 3) == "USB")
				{
					info = new USBDeviceInfo();
					if(device[0].Length < 4)
					{
                        // A second piece shorter than eight characters throws here, and the device
                        // is dropped.
                        if (device[1].Substring(0, 8) == "ROOT_HUB")
						{
                            info.TypeString = "HUB";
							info.Vendor = device[1];
							info.Product = device[2];
						}
						else
						{
							info.TypeString = device[0];
							info.Vendor = device[1];
							info.Product = device[2];
						}
					}
					else
					{
						// Fewer than four &-parts throw and make the whole result null.
						String[] parts = device[1].Split(new char[] { '&' });
						info.TypeString = parts[0];
						info.Vendor = parts[1];
						info.Product = parts[2];
						info.Other = parts[3];
					}
				}
			}
			catch
			{
				if (info != null)
					info = null;
			}
			return info;
		}

		/// <summary>
		/// Present reads the Dependent reference of each Win32_USBControllerDevice entry through
		/// WMI. All walks every device known to SetupAPI. None only clears the list.
		/// </summary>
		public void Scan(USBScanType type)
		{
			DeviceList.Clear();
			m_scanType = type;
			if (type == USBScanType.Present)
			{
				try
				{
					ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
						"SELECT * FROM Win32_USBControllerDevice");
					String deviceStr = "";
					try
					{
						if (m_scanType != USBScanType.None)
						{
							foreach (ManagementObject deviceObj in searcher.Get())
							{
								if (m_scanType == USBScanType.Present)
								{
									deviceStr = (String)deviceObj["Dependent"];
									// Keeps the text between the first and last double quote,
									// which is the device ID inside the reference.
									int first = deviceStr.IndexOf('"') + 1;
									int length = deviceStr.LastIndexOf('"') - first;
									deviceStr = deviceStr.Substring(first, length);
								}
								else if (m_scanType == USBScanType.All)
								{
									deviceStr = (String)deviceObj["DeviceID"];
								}
								USBDeviceInfo info;
								if ((info = GetDeviceInfoFromString(deviceStr)) != null)
								{
									DeviceList.Add(info);
								}
							}
						}
					}
					catch (Exception e) when (!(e is ManagementException)) { }
				}
				catch (ManagementException)
				{
					// WMI errors pass the inner filter and end up here. Other errors stop the
					// enumeration without a message and keep the devices added so far.
					MessageBox.Show("An error occurred while scanning for USB devices.", "AlarmDisk");
				}
			}
			else if (type == USBScanType.All)
			{
				IntPtr deviceInfoSet = IntPtr.Zero;
				try
				{
					USBDeviceInfo info;
					//GET ALL USB DEVICE INFO SET
					deviceInfoSet = Win32.SetupAPI.SetupDiGetClassDevs(
						IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
						Win32.DIGCF.DIGCF_ALLCLASSES);

					if (deviceInfoSet != IntPtr.Zero)
					{
						Win32.SP_DEVINFO_DATA devInfoData = new Win32.SP_DEVINFO_DATA();
						// SetupAPI needs cbSize set to the structure size before enumeration.
						devInfoData.cbSize = Marshal.SizeOf(devInfoData);

						//Get the devices
						for (int i = 0; Win32.SetupAPI.SetupDiEnumDeviceInfo(deviceInfoSet, i, ref devInfoData); i++)
						{
							// The loop ends when SetupDiEnumDeviceInfo returns false after the
							// last index. The size call reports the ID length without its
							// terminator, so one is added; a zero-length ID is skipped.
							IntPtr outputBuffer = IntPtr.Zero;
							int bufferSize = 0;
							if (Win32.SetupAPI.CM_Get_Device_ID_Size(out outputBuffer, devInfoData.DevInst, 0) == 0)
							{
								bufferSize = outputBuffer.ToInt32() + 1;
								if (bufferSize > 1)
								{
									StringBuilder buffer = new StringBuilder(bufferSize);
									if (Win32.SetupAPI.CM_Get_Device_ID(devInfoData.DevInst, buffer, bufferSize, 0) == 0)
									{
										if ((info = GetDeviceInfoFromString(buffer.ToString())) != null)
										{
											DeviceList.Add(info);
										}
									}
								}
							}
						}
					}
				}
				finally
				{
					// Releases the device list whether or not the enumeration threw.
					Win32.SetupAPI.SetupDiDestroyDeviceInfoList(deviceInfoSet);
					deviceInfoSet = IntPtr.Zero;
				}
			}
		}

		/// <summary>
		/// Vendor entries in the table built by ImportVendorListFile.
		/// </summary>
		private class USBVendor
		{
			public short ID { get; set; }
			public String Name { get; set; }
			public Dictionary<short, USBProduct> ProductList { get; set; }

			public USBVendor(short id, String name)
			{
				ID = id;
				Name = name;
				ProductList = new Dictionary<short, USBProduct>();
			}
		}
		private class USBProduct
		{
			public short ID { get; set; }
			public String Name { get; set; }

			public USBProduct(short id, String name)
			{
				ID = id;
				Name = name;
			}
		}
	}

	#endregion
}
