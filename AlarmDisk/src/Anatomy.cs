/*
 * Shared types used across the program: a filter record for file-system events, a sort contract
 * for list views, and enums for list changes, license state, USB device and scan kinds, and
 * watch-item relations.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms.Integration;
using System.Management;
using Microsoft.Win32;
namespace AlarmDisk
{
	public struct FileSysFilter_t
	{
		public string searchTerm;
		public bool created;
		public bool deleted;
		public bool renamed;
		public AlarmDiskShared.Range filterRange;
		public DateTime startDate;
		public DateTime endDate;
		public DateTime compareDate;
	}

	public interface IListViewSort {
		Dictionary<string, string> SortProperties { get; set; }
		List<SortAdorner> SortedHeaders { get; set; }
	}

	public enum ListChangeAction
	{
		Add,
		Remove,
		Modify
	}

	/// <summary>
	/// Activation.IsRegistered returns these values, defaulting to EXPIRED when nothing better is
	/// proven.
	/// </summary>
	public enum RegType
	{
		DEMO,
		ACTIVE,
		DEMO_EXPIRED,
		EXPIRED,
		ALMOST_EXPIRED
	}

	public enum USBDeviceType
	{
		USB_Device,
		USB_Hub,
		USB_Hub_2,
		Disk,
		CDROM,
		Other
	}

	public enum USBScanType
	{
		None,
		All,
		Present
	}

	public enum WatchItemStatus
	{
		NoExist,
		IsChild,
		IsParent
	}
}
