using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using AlarmDiskShared;

namespace ATA_Devices {

    /// <summary>
    /// Owns one DriveInstance per drive found at construction and disposes them with itself.
    /// driveIndex is always a position in that list.
    /// </summary>
    public sealed class DriveInterface : IDisposable
    {
        private bool isDisposed;
        private List<DriveInstance> m_drives = new List<DriveInstance>();

        public DriveInterface()
        {
            Init();
        }

        ~DriveInterface()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Repeated calls skip the loop, so each DriveInstance is disposed at most once through
            // this object.
            if (!isDisposed)
            {
                foreach (DriveInstance d in m_drives)
                {
                    d.Dispose();
                }
            }
            isDisposed = true;

            GC.SuppressFinalize(this);
        }

        // Get the number of drives in the system then create a new instance of DriveInstance
        // for each drive.  Returns the total number of ATA drives attached to the system.
        public int Init()
        {
            string m_drive = null;
            bool m_continue = true;

            // Drives are probed as PhysicalDrive0, 1, 2 and so on. The first number that cannot be
            // opened or does not answer IDENTIFY ends the scan, so every later number is skipped.
            // The next number is always m_drives.Count, which keeps list index equal to physical
            // drive number. Calling Init again continues from the current count.
            do
            {
                DriveInstance drv = new DriveInstance();

                // {0:d} prints the count in plain decimal, giving \\.\PhysicalDrive2 for the third
                // drive.
                m_drive = String.Format(@"\\.\PhysicalDrive{0:d}", m_drives.Count);

                drv.pHandle = Win32.Kernel32.CreateFile(
                        m_drive,
                        0xC0000000u,    // GENERIC_READ | GENERIC_WRITE
                        (uint)(FileShare.Read | FileShare.Write),
                        (IntPtr)(0),
                        (uint)(FileMode.Open),
                        0,
                        (IntPtr)(0)     //NULL Handle
                );

                // -1 is the failure value from CreateFile. IDENTIFY runs only on a handle that
                // opened.
                if	(drv.pHandle.ToInt32() != -1 && IdentifyDevice(drv.pHandle, out drv.m_ataIdPkt))
                {
                    m_drives.Add(drv);
                }
                else
                {
                    drv.Dispose();
                    m_continue = false;
                }
            } while (m_continue);

            return m_drives.Count;
        }
        
        // Sends the ATA IDENTIFY DEVICE command to the drive.
        // Inputs - idDrive - Drive handle from CreateFile Call
        // Output - ataIdData - Identify data returned by the drive
        // Returns - TRUE if call succeeds.
        public bool IdentifyDevice(IntPtr idDrive, out ATAIdentifyData ataIdData)
        {
            ataIdData = new ATAIdentifyData();

            ATAPassThrough IoPkt = new ATAPassThrough();

            // IDENTIFY answers with one 512-byte sector. The output size of 528 leaves 16 bytes
            // beyond that sector. The input length is fixed at 32 bytes rather than taken from
            // Marshal.SizeOf.
            IoPkt.bufferSize = ADDefines.IDENTIFY_DATA_SIZE;
            IoPkt.ataPacket.sectorCountReg = 1;
            IoPkt.ataPacket.sectorNumReg = 1;
            IoPkt.ataPacket.deviceHeadReg = 0xA0;
            IoPkt.ataPacket.commandReg = ADDefines.ID_CMD;

            int bytesReturned = 0;

            bool status = Win32.Kernel32.DeviceIoControl(
                                        idDrive,				// drive handle
                                        ADDefines.SMART_RCV_DRIVE_DATA, // IOCTL command
                                        IoPkt,                   // input data buffer
                                        ADDefines.IDENTIFY_INPUT_SIZE,	// size of input data buffer
                                        ataIdData,                // output data buffer
                                        ADDefines.IDENTIFY_PACKET_SIZE,	// size of output data buffer
                                        ref bytesReturned,		// byte count
                                        (IntPtr)(0));				// NULL overlapped pointer
            return status;
        }

        // Returns the ATAIdentifyData structre for the specified drive
        public bool GetIdData(int index, out ATAIdentifyData ataIdData)
        {
            // Only the upper bound is tested, so a negative index throws from the list indexer. On
            // failure ataIdData is a new default structure.
            if (index < DriveCount)
            {
                ataIdData = m_drives[index].m_ataIdPkt;
                return true;
            }
            else
            {
                ataIdData = new ATAIdentifyData();
                return false;
            }
        }
        
        // Returns the number of ATA drives found in the system.
        public int DriveCount
        {
            get
            {
                return m_drives.Count;
            }
        }

        // Returns the drive model number for the drive index
        public string GetDriveModelNum(int driveIndex)
        {
            // Stays null when driveIndex is at or beyond DriveCount.
            string modelNum = null;

            if (driveIndex < DriveCount)
            {
                byte[] tmp;
                tmp = new byte[40];
                // ATA identify strings hold two characters per 16-bit word with the first in the
                // high byte, so each byte pair is swapped: stored 'T','S' reads back as "ST". NUL
                // bytes become spaces so Trim, which leaves NULs alone, strips the padding.
                for (byte i = 0; i < 40; i += 2)
                {
                    tmp[i] = m_drives[driveIndex].m_ataIdPkt.modelNumber[i + 1];
                    tmp[i + 1] = m_drives[driveIndex].m_ataIdPkt.modelNumber[i];
                    if (tmp[i] == 0x00) tmp[i] = 0x20;
                    if (tmp[i + 1] == 0x00) tmp[i + 1] = 0x20;
                }
                // Pinned so the array cannot move while PtrToStringAnsi reads exactly 40 bytes
                // from its address.
                GCHandle pinTmp = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                modelNum = Marshal.PtrToStringAnsi(pinTmp.AddrOfPinnedObject(), 40).Trim();
                pinTmp.Free();
            }
            return modelNum;
        }

        // Returns the drive serial number for the drive index
        public string GetDriveSerialNum(int driveIndex)
        {
            string serialNum = null;

            if (driveIndex < DriveCount)
            {
                byte[] tmp;
                tmp = new byte[20];
                // Same swapped-word layout as the model number, over 20 bytes.
                for (byte i = 0; i < 20; i += 2)
                {
                    tmp[i] = m_drives[driveIndex].m_ataIdPkt.serialNum[i + 1];
                    tmp[i + 1] = m_drives[driveIndex].m_ataIdPkt.serialNum[i];
                    if (tmp[i] == 0x00) tmp[i] = 0x20;
                    if (tmp[i + 1] == 0x00) tmp[i + 1] = 0x20;
                }
                GCHandle pinTmp = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                serialNum = Marshal.PtrToStringAnsi(pinTmp.AddrOfPinnedObject(), 20).Trim();
                pinTmp.Free();
            }
            return serialNum;
        }
        
        // Returns the drive firmware revision for the drive index
        public string GetDriveFirmRev(int driveIndex)
        {
            string firmRev = null;

            if (driveIndex < DriveCount)
            {
                byte[] tmp;
                tmp = new byte[8];
                // Same swapped-word layout, over 8 bytes.
                for (byte i = 0; i < 8; i += 2)
                {
                    tmp[i] = m_drives[driveIndex].m_ataIdPkt.firmwareRev[i + 1];
                    tmp[i + 1] = m_drives[driveIndex].m_ataIdPkt.firmwareRev[i];
                    if (tmp[i] == 0x00) tmp[i] = 0x20;
                    if (tmp[i + 1] == 0x00) tmp[i + 1] = 0x20;
                }
                GCHandle pinTmp = GCHandle.Alloc(tmp, GCHandleType.Pinned);
                firmRev = Marshal.PtrToStringAnsi(pinTmp.AddrOfPinnedObject(), 8).Trim();
                pinTmp.Free();
            }
            return firmRev;
        }

        // Enable S.M.A.R.T. functions
        public bool SmartEnable(int driveIndex)
        {
            // Unlike the Get methods, driveIndex is not range-checked here, so an index outside
            // the list throws from the indexer. bufferSize stays at its default, unlike the read
            // commands that set 512, and only a 16-byte output buffer is given.
            ATAPassThrough IoPkt = new ATAPassThrough();
            byte[] diskData = new byte[16];
            int dataSize = 0;

            IoPkt.ataPacket.featureReg = ADDefines.SMART_ENABLE_SMART;
            IoPkt.ataPacket.sectorCountReg = 1;
            IoPkt.ataPacket.sectorNumReg = 1;
            IoPkt.ataPacket.cylLowReg = ADDefines.SMART_CYL_LOW;
            IoPkt.ataPacket.cylHighReg = ADDefines.SMART_CYL_HI;
            IoPkt.ataPacket.deviceHeadReg = 0xA0;
            IoPkt.ataPacket.commandReg = ADDefines.SMART_CMD;

            bool status = Win32.Kernel32.DeviceIoControl(m_drives[driveIndex].pHandle, // Handle
                                        ADDefines.SMART_SEND_DRIVE_COMMAND,                // Command
                                        IoPkt,       // In Buffer
                                        32u,      // Buffer
                                        diskData,     // Out Buffer
                                        16u,      // Out Buffer Size
                                        ref dataSize,     // Bytes Returned
                                        (IntPtr)(0));     // NULL
            return status;
        }

        // Disable S.M.A.R.T. functions
        public bool SmartDisable(int driveIndex)
        {
            // Same packet as SmartEnable except for the feature register.
            ATAPassThrough IoPkt = new ATAPassThrough();
            byte[] diskData = new byte[16];
            int dataSize = 0;

            IoPkt.ataPacket.featureReg = ADDefines.SMART_DISABLE_SMART;
            IoPkt.ataPacket.sectorCountReg = 1;
            IoPkt.ataPacket.sectorNumReg = 1;
            IoPkt.ataPacket.cylLowReg = ADDefines.SMART_CYL_LOW;
            IoPkt.ataPacket.cylHighReg = ADDefines.SMART_CYL_HI;
            IoPkt.ataPacket.deviceHeadReg = 0xA0;
            IoPkt.ataPacket.commandReg = ADDefines.SMART_CMD;

            bool status = Win32.Kernel32.DeviceIoControl(m_drives[driveIndex].pHandle, // Handle
                                        ADDefines.SMART_SEND_DRIVE_COMMAND,                // Command
                                        IoPkt,       // In Buffer
                                        32u,      // Buffer
                                        diskData,     // Out Buffer
                                        16u,      // Out Buffer Size
                                        ref dataSize,     // Bytes Returned
                                        (IntPtr)(0));     // NULL
            return status;
        }

        // S.M.A.R.T. Read Values
        public bool GetSmartAttributes(int driveIndex, ref RawSMARTAttributes attributes)
        {
            ATAPassThrough IoPkt = new ATAPassThrough();
            attributes = new RawSMARTAttributes();

            int dataSize = 0;

            IoPkt.bufferSize = 512;
            IoPkt.ataPacket.featureReg = ADDefines.SMART_READ_ATTRIB_VALUES;
            IoPkt.ataPacket.sectorCountReg = 1;
            IoPkt.ataPacket.sectorNumReg = 1;
            IoPkt.ataPacket.cylLowReg = ADDefines.SMART_CYL_LOW;
            IoPkt.ataPacket.cylHighReg = ADDefines.SMART_CYL_HI;
            IoPkt.ataPacket.deviceHeadReg = 0xA0;
            IoPkt.ataPacket.commandReg = ADDefines.SMART_CMD;

            // The output length follows the marshalled size of RawSMARTAttributes, so that layout
            // decides how many bytes come back.
            uint outDataBufferSize = (uint)Marshal.SizeOf(typeof(RawSMARTAttributes));

            bool status = Win32.Kernel32.DeviceIoControl(m_drives[driveIndex].pHandle, // Handle
                                        ADDefines.SMART_RCV_DRIVE_DATA,           // Command
                                        IoPkt,               // Input Buffer
                                        32u,      // Input Buffer Size
                                        attributes,     // Output Buffer
                                        outDataBufferSize,   // Output Buffer Size
                                        ref dataSize,     // Bytes Returned
                                        (IntPtr)(0));     // NULL

            return status;
        }

        // S.M.A.R.T. Read Thresholds
        public bool GetSmartThresholds(int driveIndex, ref RawSMARTThreshold threshold)
        {
            ATAPassThrough IoPkt = new ATAPassThrough();
            threshold = new RawSMARTThreshold();

            int dataSize = 0;

            IoPkt.bufferSize = 512;
            IoPkt.ataPacket.featureReg = ADDefines.SMART_READ_THRESHOLDS;
            IoPkt.ataPacket.sectorCountReg = 1;
            IoPkt.ataPacket.sectorNumReg = 1;
            IoPkt.ataPacket.cylLowReg = ADDefines.SMART_CYL_LOW;
            IoPkt.ataPacket.cylHighReg = ADDefines.SMART_CYL_HI;
            IoPkt.ataPacket.deviceHeadReg = 0xA0;
            IoPkt.ataPacket.commandReg = ADDefines.SMART_CMD;

            // The output length follows the marshalled size of RawSMARTThreshold.
            uint outDataBufferSize = (uint)Marshal.SizeOf(typeof(RawSMARTThreshold));

            bool status = Win32.Kernel32.DeviceIoControl(m_drives[driveIndex].pHandle, // Handle
                                        ADDefines.SMART_RCV_DRIVE_DATA,           // Command
                                        IoPkt,               // Input Buffer
                                        32u,      // Input Buffer Size
                                        threshold,           // Output Buffer
                                        outDataBufferSize,   // Output Buffer Size
                                        ref dataSize,     // Bytes Returned
                                        (IntPtr)(0));     // NULL
            return status;
        }

        // Retrieve the S.M.A.R.T. description given the attribute code
        public void GetAttributeName(byte attributeNumber, ref StringBuilder attrName)
        {
            // attributeNumber is a byte, so SMARTDescription needs 256 entries for every code to
            // index safely. Null entries give "Unknown Attributes". The text is appended, so the
            // caller must clear attrName beforehand if needed.
            if (ADDefines.SMARTDescription[attributeNumber] != null)
            {
                attrName.Append(ADDefines.SMARTDescription[attributeNumber]);
            }
            else
            {
                attrName.Append(ADDefines.UNK_STR);
            }
        }

        // Send an alternate ATA Command directly to the drive
        // Inputs   - driveIndex    - Index of drive to send command
        //          - ataCmd        - ATACommand block to send - created by caller or return from another 
        //                          call in this class.
        //          - bufferIn      - buffer for data where drive expects data to be sent
        //          - bufferOut     - buffer for data where drive sends back data
        // Returns  - TRUE if command sent successfully.
        public bool SendATACommand(int driveIndex, ref ATACommandPacket ataCmd, ref byte[] bufferIn, ref byte[] bufferOut)
        {
            try
            {
                int m_headerSize = Marshal.SizeOf(typeof(IOCTL_IDE_PASS_THROUGH_HEADER));

                int bytesReturned = 0;

                IOCTL_IDE_PASS_THROUGH_HEADER m_header = new IOCTL_IDE_PASS_THROUGH_HEADER();
                m_header.ataCmd = ataCmd;

                byte[] headerBytes = new byte[m_headerSize];
                byte[] outputBytes = null;

                // bufferIn takes precedence when both are given. With neither, buffSize stays 0
                // and only the header is sent.
                if (bufferIn != null)		// Buffer is in-bound to drive
                {
                    m_header.buffSize = (uint)bufferIn.Length;
                    outputBytes = bufferIn;
                }
                else if (bufferOut != null)	// buffer is out-bound from drive
                {
                    m_header.buffSize = (uint)bufferOut.Length;
                    outputBytes = bufferOut;
                }

                //*** Create a pinned pointer for the ATA Command Header
                IntPtr hPtr = Marshal.AllocHGlobal(m_headerSize);
                //*** Copy structure into pinned buffer
                Marshal.StructureToPtr(m_header, hPtr, true);
                //*** Copy the pinned buffer into a standard byte array for later conversion to structure
                Marshal.Copy(hPtr, headerBytes, 0, m_headerSize);

                //*** Create a return packet consisting of the header plus the in or out buffer
                byte[] sendBuffer = new byte[headerBytes.Length + m_header.buffSize];
                // The driver gets one array laid out as the header followed by buffSize data
                // bytes. The same array serves as both input and output.
                headerBytes.CopyTo(sendBuffer, 0);
                if (outputBytes != null)
                {
                    outputBytes.CopyTo(sendBuffer, headerBytes.Length);
                }

                // Send the buffer to drive
                Win32.Kernel32.DeviceIoControl(
                    m_drives[driveIndex].pHandle,
                    ADDefines.IOCTL_IDE_PASS_THROUGH,
                    sendBuffer,
                    (uint)(sendBuffer.Length),
                    sendBuffer,
                    (uint)(sendBuffer.Length),
                    ref bytesReturned,
                    (IntPtr)(0));

                //*** Copy the return packet into pinned buffer for conversion to structure
                Marshal.Copy(sendBuffer, 0, hPtr, m_headerSize);
                //*** Convert the pinned buffer to structure
                Marshal.PtrToStructure(hPtr, m_header);
                //*** Free the pinned pointer
                Marshal.FreeHGlobal(hPtr);

                //*** If an outbound buffer was sent, extract the data from the large send buffer return packet
                if (bufferOut != null && m_header.ATACmdSuccess)
                {
                    // Returned data starts right after the header. The copy is bounded by the
                    // returned space and by bufferOut's length, and runs only on success.
                    for (int i = 0; i < (sendBuffer.Length - m_headerSize) && i < bufferOut.Length; i++)
                    {
                        bufferOut[i] = sendBuffer[i + m_headerSize];
                    }
                }
                //*** Finally, return the ATA Command Block
                ataCmd = m_header.ataCmd;
                // Success comes from ATACmdSuccess in the header the driver returned, not from the
                // DeviceIoControl result. ataCmd is overwritten with the returned registers either
                // way, and callers read status and results from it.
                return m_header.ATACmdSuccess;
            }
            catch { }
            // Any exception from marshalling or the driver call is reported as false, with ataCmd
            // unchanged.
            return false;
        }

        /// <summary>
        /// Returns one array per drive found by Init, indexed by physical drive number. Each holds
        /// the letters of fixed volumes with an extent on that disk, and is empty when there are
        /// none.
        /// </summary>
        public string[][] GetPhysicalFromLogicalDriveLetters()
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            List<List<string>> driveLetters = new List<List<string>>();

            for (int i = 0; i < DriveCount; ++i)
			{
                driveLetters.Add(new List<string>());
			}

            foreach (DriveInfo di in allDrives)
            {
                // Only fixed volumes are mapped, and all other drive types are ignored.
                if (di.DriveType == DriveType.Fixed)
                {
                    String drive = @"\\.\" + di.Name[0] + di.Name[1];
                    IntPtr driveHandle = Win32.Kernel32.CreateFile(drive, 
                        0xC0000000u,    // GENERIC_READ | GENERIC_WRITE
                        (uint)(FileShare.Read | FileShare.Write),
                        (IntPtr)(0), 
                        (uint)(FileMode.Open), 
                        0,
                        (IntPtr)(0));
                    if (driveHandle.ToInt32() != -1)
                    {
                        Win32.VOLUME_DISK_EXTENTS lvDiskExt = new Win32.VOLUME_DISK_EXTENTS();
                        int outBytes = 0;
                        bool ret = Win32.Kernel32.DeviceIoControl(
                            driveHandle, 
                            Win32.IOCTL.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                            null,
                            0,
                            lvDiskExt,
                            lvDiskExt.Size,
                            ref outBytes,
                            IntPtr.Zero);

                        if (!ret && Win32.Kernel32.GetLastError() == 234)    // ERROR_MORE_DATA
                        {
                            lvDiskExt.Extents = new Win32.DISK_EXTENT[lvDiskExt.NumberOfDiskExtents];
                            outBytes = 0;
                            ret = Win32.Kernel32.DeviceIoControl(
                                driveHandle,
                                Win32.IOCTL.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                                null,
                                0,
                                lvDiskExt,
                                lvDiskExt.Size,
                                ref outBytes,
                                (IntPtr)(0));

                            // After a successful retry only the first extent is kept, so a volume
                            // spanning several disks is listed under one disk.
                            if (ret)
                            {
                                // Handle spanned volume!
                                lvDiskExt.NumberOfDiskExtents = 1;
                            }
                            ret = true;
                        }

                        if (ret)
                        {
                            for (int i = 0; i < lvDiskExt.NumberOfDiskExtents && i < lvDiskExt.Extents.Length; ++i)
                            {
                                // Disk numbers at or beyond DriveCount have no slot and are
                                // skipped.
                                if (lvDiskExt.Extents[i].DiskNumber < driveLetters.Count)
                                {
                                    // drive is \\.\ plus the first two characters of the volume
                                    // name. For example, "C:\" gives \\.\C:, so drive[4] is 'C'.
                                    driveLetters[lvDiskExt.Extents[i].DiskNumber].Add(drive[4].ToString());
                                }
                            }
                        }
                    }
                    Win32.Kernel32.CloseHandle(driveHandle);
                }
            }

            string[][] driveLetterArray = new string[driveLetters.Count][];

            for (int i = 0; i < driveLetters.Count; ++i)
			{
                driveLetterArray[i] = driveLetters[i].ToArray();
			}

            return driveLetterArray;
        }

        public bool HasHPA(int driveIndex)
        {
            // Checked only when the identify data sets hostProtect. Otherwise the answer is false
            // without any command sent.
            if (driveIndex < DriveCount && m_drives[driveIndex].m_ataIdPkt.commandSetSupport_0.hostProtect)
            {
                // The non-bExt read assembles at most 28 bits (8+8+8+4), so its largest value is
                // 268435455. A failed read, or a result of 268435454 (0x0FFFFFFE) or more, is
                // treated as unusable and the bExt form is tried instead.
                if ((!SetNativeMax(driveIndex, false)) || (m_drives[driveIndex].NativeMax >= 268435454))
                {
                    SetNativeMax(driveIndex, true);
                }
                // NativeMax is set as a side effect of SetNativeMax. If both reads fail, the
                // comparison uses its earlier value.
                if (m_drives[driveIndex].NativeMax > m_drives[driveIndex].CurrentMax)
                {
                    // There is an HPA
                    return true;
                }
            }
            return false;
        }

        public bool HasDCO(int driveIndex)
        {
            if (driveIndex < DriveCount && m_drives[driveIndex].m_ataIdPkt.commandSetSupport_1.dco)
            {
                ATACommandPacket cmd = new ATACommandPacket();
                byte[] m_bufIn = null;
                byte[] m_bufOut = new byte[512];
                DCOIdentify m_idData = new DCOIdentify();

                // 1.  Get Max LBA address using DEVICE CONFIGURATION IDENTIFY
                cmd.featureReg = 0xC2;
                cmd.commandReg = 0xB1;
                // m_bufOut receives the drive's 512 bytes. SendATACommand copies data back only on
                // success, so after a failure m_bufOut stays all zero.
                SendATACommand(driveIndex, ref cmd, ref m_bufIn, ref m_bufOut);
                GCHandle m_pin = GCHandle.Alloc(m_bufOut, GCHandleType.Pinned);
                // PtrToStructure fills the existing m_idData object in place, which requires
                // DCOIdentify to be a class with sequential or explicit layout.
                Marshal.PtrToStructure(m_pin.AddrOfPinnedObject(), m_idData);
                m_pin.Free();

                // As in HasHPA, a failed or saturated 28-bit read falls back to bExt.
                if ((!SetNativeMax(driveIndex, false)) || (m_drives[driveIndex].NativeMax >= 268435454))
                {
                    SetNativeMax(driveIndex, true);
                }
                if (m_idData.max_lba > m_drives[driveIndex].NativeMax)
                {
                    // There is a DCO
                    return true;
                }
            }
            return false;
        }
        
        // Set the Native Max Address for a drive
        public bool SetNativeMax(int driveIndex, bool bExt)
        {
            // The result is stored in the drive's NativeMax. Returns false for an out-of-range
            // index or a rejected command.
            if (driveIndex < DriveCount)
            {
                ATACommandPacket m_regIn = new ATACommandPacket();
                ATACommandPacket m_regOut = new ATACommandPacket();
                byte[] m_bufOut = null, m_bufIn = null;
                bool m_ret = false;
                Int64 m_nativeMax = 0;

                m_regIn.deviceHeadReg = 0x40;

                if (bExt)
                {
                    m_regIn.deviceHeadReg = 0x40;
                    m_regIn.commandReg = 0x27;
                    m_regOut.deviceHeadReg = 0x40;
                    m_regOut.commandReg = 0x27;
                    // The HOB bit (bit 7 of the device control register, passed in the reserved
                    // byte) makes m_regIn read back address bits 24-47; m_regOut reads bits 0-23.
                    m_regIn.reserved = 0x80;

                    m_ret = SendATACommand(driveIndex, ref m_regIn, ref m_bufOut, ref m_bufIn) &&
                        SendATACommand(driveIndex, ref m_regOut, ref m_bufOut, ref m_bufIn);
                    if (m_ret && (m_regIn.commandReg & 0x01) == 0 && (m_regOut.commandReg & 0x01) == 0)
                    {
                        // Save native max
                        m_nativeMax += m_regOut.sectorNumReg;
                        m_nativeMax += m_regOut.cylLowReg << 8;
                        m_nativeMax += m_regOut.cylHighReg << 16;
                        // The Int64 casts keep the upper bytes from being shifted as int. An int
                        // shift uses only the low five bits of the count, so << 32 would not move
                        // the value at all.
                        m_nativeMax += (Int64)m_regIn.sectorNumReg << 24;
                        m_nativeMax += (Int64)m_regIn.cylLowReg << 32;
                        m_nativeMax += (Int64)m_regIn.cylHighReg << 40;
                        m_drives[driveIndex].NativeMax = m_nativeMax;
                        return true;
                    }
                }
                else
                {
                    m_regIn.commandReg = 0xF8;

                    m_ret = SendATACommand(driveIndex, ref m_regIn, ref m_bufOut, ref m_bufIn);
                    // After the call, commandReg holds what the drive returned. A set bit 0
                    // rejects the read, and NativeMax keeps its previous value.
                    if (m_ret && (m_regIn.commandReg & 0x01) == 0)
                    {
                        // Save native max
                        m_nativeMax += m_regIn.sectorNumReg;
                        m_nativeMax += m_regIn.cylLowReg << 8;
                        m_nativeMax += m_regIn.cylHighReg << 16;
                        // The top four address bits come from the low nibble of the device/head
                        // register. For example, sector 0xFE, cylLow 0xFF, cylHigh 0xFF and
                        // device/head 0x4F give 0x0FFFFFFE = 268435454.
                        m_nativeMax += (m_regIn.deviceHeadReg & 0x0F) << 24;
                        m_drives[driveIndex].NativeMax = m_nativeMax;
                        return true;
                    }
                }
            }            
            return false;
        }
    }
}
