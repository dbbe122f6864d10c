using System;
using System.Runtime.InteropServices;
using AlarmDiskShared;

namespace ATA_Devices {

    // The seven ATA task-file registers and a reserved byte (IDEREGS).
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ATACommandPacket
    {
        public byte featureReg;
        public byte sectorCountReg;
        public byte sectorNumReg;
        public byte cylLowReg;
        public byte cylHighReg;
        public byte deviceHeadReg;
        public byte commandReg;
        public byte reserved;
    }

    // SMART send/receive input (SENDCMDINPARAMS without its data buffer), 32 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ATAPassThrough
    {
        public uint bufferSize;
        public ATACommandPacket ataPacket;
        public byte driveNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] reserved = new byte[3];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] reserved2 = new uint[4];
    }

    // IDENTIFY word 82.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandSetSupport0_t
    {
        public ushort word;
        public bool hostProtect { get { return (word & 0x0400) != 0; } }
    }

    // IDENTIFY word 83.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CommandSetSupport1_t
    {
        public ushort word;
        public bool lba48 { get { return (word & 0x0400) != 0; } }
        public bool dco { get { return (word & 0x0800) != 0; } }
    }

    // SMART receive output of IDENTIFY (SENDCMDOUTPARAMS): a 16-byte header, then the 512-byte
    // IDENTIFY sector. Strings are kept in the drive's byte order.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 528)]
    public class ATAIdentifyData
    {
        public uint bufferSize;
        public byte driverError;
        public byte ideError;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] reserved = new byte[10];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] words0_9 = new ushort[10];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] serialNum = new byte[20];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public ushort[] words20_22 = new ushort[3];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] firmwareRev = new byte[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public byte[] modelNumber = new byte[40];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public ushort[] words47_59 = new ushort[13];
        public uint lba28Sectors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public ushort[] words62_81 = new ushort[20];
        public CommandSetSupport0_t commandSetSupport_0;
        public CommandSetSupport1_t commandSetSupport_1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public ushort[] words84_99 = new ushort[16];
        public ulong lba48Sectors;

        // Highest addressable LBA: the 48-bit count where the drive supports it, else the 28-bit one.
        public Int64 MaxLBA
        {
            get { return (commandSetSupport_1.lba48 ? (Int64)lba48Sectors : lba28Sectors) - 1; }
        }
    }

    // One 12-byte entry of the SMART attribute values sector.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMARTAttribute_t
    {
        public byte id;
        public ushort flags;
        public byte value;
        public byte worst;
        public uint rawLow;
        public ushort rawHigh;
        public byte reserved;
        public long RawValue { get { return ((long)rawHigh << 32) | rawLow; } }
    }

    // One 12-byte entry of the SMART thresholds sector.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SMARTThreshold_t
    {
        public byte id;
        public byte threshold;
        public ulong reserved;
        public ushort reserved2;
    }

    // SMART receive output of READ ATTRIBUTE VALUES: header, then the 512-byte sector.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 528)]
    public class RawSMARTAttributes
    {
        public uint bufferSize;
        public byte driverError;
        public byte ideError;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] reserved = new byte[10];
        public ushort revision;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ADDefines.MAX_SMART_COUNT)]
        public SMARTAttribute_t[] attributes = new SMARTAttribute_t[ADDefines.MAX_SMART_COUNT];
    }

    // SMART receive output of READ THRESHOLDS: header, then the 512-byte sector.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 528)]
    public class RawSMARTThreshold
    {
        public uint bufferSize;
        public byte driverError;
        public byte ideError;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] reserved = new byte[10];
        public ushort revision;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public SMARTThreshold_t[] thresholds = new SMARTThreshold_t[30];
    }

    // Header of the IDE pass-through buffer (ATA_PASS_THROUGH); the data follows it.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOCTL_IDE_PASS_THROUGH_HEADER
    {
        public ATACommandPacket ataCmd;
        public uint buffSize;

        // On return commandReg holds the status: BSY and ERR clear, DRDY set.
        public bool ATACmdSuccess
        {
            get { return (ataCmd.commandReg & 0xC1) == 0x40; }
        }
    }

    // DEVICE CONFIGURATION IDENTIFY data sector.
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 512)]
    public class DCOIdentify
    {
        public ushort revision;
        public ushort mdmaModes;
        public ushort udmaModes;
        public Int64 max_lba;
    }
}
