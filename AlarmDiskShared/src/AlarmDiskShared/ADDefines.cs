/*
 * Holds constants used across the program: pipe names, exit and error codes, folder paths, disk
 * command values and a table of SMART attribute names, plus ParseCIMDate for WMI date strings. The
 * path fields are static readonly rather than const because they are computed from
 * Environment.GetFolderPath when the type initializes, so they depend on the account the process
 * runs under.
 */
using System;
using System.Diagnostics;
using System.Management;

namespace AlarmDiskShared {
    public static class ADDefines {
        public const String APPVERSION      = "ALMDKV2N";
        /// <summary>
        /// A pipe name must match character for character between the process that creates the pipe
        /// and the one that connects; ServiceProcessWatch connects to PROCESS_CATCHER as a client.
        /// </summary>
        public const String DATA_PIPE_STREAM = "AlarmDisk Data Pipeline";
        public const String QUITTERS_PIPE_STREAM = "AlarmDiskTheQuittersPipeLine";
        public const String PROCESS_CATCHER = "ADRunningCollecterPipe";
        public const String STRING_TO_STOP_UI = "AlarmDisk you will shutdown Now!";
        public const String FSC_SET_DEFAULT_PATH = "First time start. Set Default path.";
        
        public const String EVENTLOG_SERVICE_NAME = "BELBEFEN Tools AlarmDisk Service";
        public const String EVENTLOG_UI_NAME = "BELBEFEN Tools AlarmDisk";
        
        /// <summary>
        /// The five codes are distinct values, 42 and 100 through 103, so none can be mistaken for
        /// another.
        /// </summary>
        public const int SHUTDOWN_EXIT_CODE = 42;
        public const int READPIPE_ERROR     = 100;
        public const int WRITEPIPE_ERROR    = 101;
        public const int READFILE_ERROR     = 102;
        public const int WRITEFILE_ERROR    = 103;

        public const int MAX_SMART_COUNT    = 30;
        public const int MAX_LIST_SIZE      = 1000;

        /// <summary>
        /// Personal is the current account's Documents folder, resolved once when the type loads; a
        /// service running under a system account gets that account's folder, not a logged-on
        /// user's.
        /// </summary>
        public static readonly String DEFAULT_FSC_WATCH_PATH
            = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// LOG_FOLDER has no trailing backslash, while each sub-folder below ends with one, so a
        /// file name can be appended directly, as CreateNewBaseline does with BASELINE_FOLDER.
        /// </summary>
        public static readonly String LOG_FOLDER
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CPR Tools\AlarmDisk";
        public static readonly String ALERT_LOG_FOLDER
            = LOG_FOLDER + @"\Alert Logs\";
        public static readonly String SMART_LOG_FOLDER
            = LOG_FOLDER + @"\SMART Logs\";
        public static readonly String FILE_MONITOR_LOG_FOLDER
            = LOG_FOLDER + @"\File Monitor Logs\";
        public static readonly String EVENT_LOG_FOLDER
            = LOG_FOLDER + @"\Event Logs\";
        public static readonly String CLIP_HIST_LOG_FOLDER
            = LOG_FOLDER + @"\Clipboard History Logs\";
        public static readonly String USB_SCAN_LOG_FOLDER
            = LOG_FOLDER + @"\USB Device Logs\";

        /// <summary>
        /// LOGFILE and SLOGFILE are bare file names with no folder.
        /// </summary>
        public const String LOGFILE
            = "tramsdloga.dat";
        
        /// <summary>
        /// PROCESS_LOG_FOLDER repeats the path of LOG_FOLDER rather than building on it, so
        /// changing one does not change the other; BASELINE_FOLDER adds the trailing backslash.
        /// </summary>
        public static readonly String PROCESS_LOG_FOLDER
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\CPR Tools\AlarmDisk\Process Logs";
        public static readonly String BASELINE_FOLDER
            = PROCESS_LOG_FOLDER + @"\Baselines\";

        public const String SLOGFILE
            = "sdlgsvcb.dll";

        /// <summary>
        /// COMMON_APPDATA has no trailing backslash, so a separator is needed before a file name.
        /// </summary>
        public static readonly String COMMON_APPDATA
            = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Microsoft\Common";
        /// <summary>
        /// MINIMUMENCODETYPE and SIZESEEDEDENCODING share one value, and MAXENCODETYPE is one above
        /// it, a difference equal to NUMENCRYPTTYPES.
        /// </summary>
        public const int MINIMUMENCODETYPE = 0x45E71A89;
        public const int SIZESEEDEDENCODING = 0x45E71A89;
        public const int NUMENCRYPTTYPES = 1;
        public const int MAXENCODETYPE = 0x45E71A8A;
        /// <summary>
        /// RAND_MAX_AD is 32767, the largest unsigned 15-bit value.
        /// </summary>
        public const uint RAND_MAX_AD = 0x7fff;
        /// <summary>
        /// These values are the Windows disk I/O control codes of the same names.
        /// </summary>
        public const uint SMART_RCV_DRIVE_DATA     = 0x0007C088;
        public const uint SMART_SEND_DRIVE_COMMAND = 0x0007C084;
        public const uint IOCTL_IDE_PASS_THROUGH   = 0x0004D028;

        /// <summary>
        /// ATA command bytes: 0xEC is IDENTIFY DEVICE and 0xB0 is the SMART command, whose
        /// subcommand is one of the four values that follow. The SMART command also needs 0x4F and
        /// 0xC2 in the cylinder low and high registers.
        /// </summary>
        public const byte ID_CMD                   = 0xEC;
        public const byte SMART_CMD                = 0xB0;
        public const byte SMART_READ_ATTRIB_VALUES = 0xD0;
        public const byte SMART_READ_THRESHOLDS    = 0xD1;
        public const byte SMART_ENABLE_SMART       = 0xD8;
        public const byte SMART_DISABLE_SMART      = 0xD9;
        public const byte SMART_CYL_LOW            = 0x4F;
        public const byte SMART_CYL_HI             = 0xC2;

        /// <summary>
        /// IDENTIFY data is 512 bytes, or 256 16-bit words; the packet size of 528 is those 512
        /// bytes plus 16 bytes of status fields that come before the data in the output buffer.
        /// </summary>
        public const ushort IDENTIFY_INPUT_SIZE   = 32;
        public const ushort IDENTIFY_DATA_SIZE    = 512;
        public const ushort IDENTIFY_PACKET_SIZE  = 528;

        public const String UNK_STR = "Unknown Attributes";
        /// <summary>
        /// Indexed by SMART attribute ID from 0 through 255, so it has 256 entries; null marks an
        /// ID with no name here. Some names repeat under different IDs, such as G-Sense Error Rate
        /// at 191 and 221 and Load/Unload Cycle Count at 193 and 225, so a name does not identify a
        /// single ID. The array is public and writable, so any code can replace its entries.
        /// </summary>
        public static String[] SMARTDescription = {
            /* 000 */	null,
            /* 001 */	"Raw Read Error",
            /* 002 */	"Throughput Performance",
            /* 003 */	"Spin Up Time",
            /* 004 */	"Start/Stop Count Number",
            /* 005 */	"Reallocated Sector Count",
            /* 006 */	"Read Channel Margin",
            /* 007 */	"Seek Error Rate",
            /* 008 */	"Seek Time Performance",
            /* 009 */	"Power-On Hours Count",
            /* 010 */	"Spin-up Retry Count",
            /* 011 */	"Calibration Retry Count",
            /* 012 */	"Power Cycle Count",
            /* 013 */	"Soft Read Error Rate",
            /* 014 */	null,
            /* 015 */	null,
            /* 016 */  null,
            /* 017 */  null,
            /* 018 */  null,
            /* 019 */  null,
            /* 020 */  null,
            /* 021 */  null,
            /* 022 */  null,
            /* 023 */  null,
            /* 024 */  null,
            /* 025 */  null,
            /* 026 */  null,
            /* 027 */  null,
            /* 028 */  null,
            /* 029 */  null,
            /* 030 */  null,
            /* 031 */  null,
            /* 032 */  null,
            /* 033 */  null,
            /* 034 */  null,
            /* 035 */  null,
            /* 036 */  null,
            /* 037 */  null,
            /* 038 */  null,
            /* 039 */  null,
            /* 040 */  null,
            /* 041 */  null,
            /* 042 */  null,
            /* 043 */  null,
            /* 044 */  null,
            /* 045 */  null,
            /* 046 */  null,
            /* 047 */  null,
            /* 048 */  null,
            /* 049 */  null,
            /* 050 */  null,
            /* 051 */  null,
            /* 052 */  null,
            /* 053 */  null,
            /* 054 */  null,
            /* 055 */  null,
            /* 056 */  null,
            /* 057 */  null,
            /* 058 */  null,
            /* 059 */  null,
            /* 060 */  null,
            /* 061 */  null,
            /* 062 */  null,
            /* 063 */  null,
            /* 064 */  null,
            /* 065 */  null,
            /* 066 */  null,
            /* 067 */  null,
            /* 068 */  null,
            /* 069 */  null,
            /* 070 */  null,
            /* 071 */  null,
            /* 072 */  null,
            /* 073 */  null,
            /* 074 */  null,
            /* 075 */  null,
            /* 076 */  null,
            /* 077 */  null,
            /* 078 */  null,
            /* 079 */  null,
            /* 080 */  null,
            /* 081 */  null,
            /* 082 */  null,
            /* 083 */  null,
            /* 084 */  null,
            /* 085 */  null,
            /* 086 */  null,
            /* 087 */  null,
            /* 088 */  null,
            /* 089 */  null,
            /* 090 */  null,
            /* 091 */  null,
            /* 092 */  null,
            /* 093 */  null,
            /* 094 */  null,
            /* 095 */  null,
            /* 096 */  null,
            /* 097 */  null,
            /* 098 */  null,
            /* 099 */  null,
            /* 100 */  null,
            /* 101 */  null,
            /* 102 */  null,
            /* 103 */  null,
            /* 104 */  null,
            /* 105 */  null,
            /* 106 */  null,
            /* 107 */  null,
            /* 108 */  null,
            /* 109 */  null,
            /* 110 */  null,
            /* 111 */  null,
            /* 112 */  null,
            /* 113 */  null,
            /* 114 */  null,
            /* 115 */  null,
            /* 116 */  null,
            /* 117 */  null,
            /* 118 */  null,
            /* 119 */  null,
            /* 120 */  null,
            /* 121 */  null,
            /* 122 */  null,
            /* 123 */  null,
            /* 124 */  null,
            /* 125 */  null,
            /* 126 */  null,
            /* 127 */  null,
            /* 128 */  null,
            /* 129 */  null,
            /* 130 */  null,
            /* 131 */  null,
            /* 132 */  null,
            /* 133 */  null,
            /* 134 */  null,
            /* 135 */  null,
            /* 136 */  null,
            /* 137 */  null,
            /* 138 */  null,
            /* 139 */  null,
            /* 140 */  null,
            /* 141 */  null,
            /* 142 */  null,
            /* 143 */  null,
            /* 144 */  null,
            /* 145 */  null,
            /* 146 */  null,
            /* 147 */  null,
            /* 148 */  null,
            /* 149 */  null,
            /* 150 */  null,
            /* 151 */  null,
            /* 152 */  null,
            /* 153 */  null,
            /* 154 */  null,
            /* 155 */  null,
            /* 156 */  null,
            /* 157 */  null,
            /* 158 */  null,
            /* 159 */  null,
            /* 160 */  null,
            /* 161 */  null,
            /* 162 */  null,
            /* 163 */  null,
            /* 164 */  null,
            /* 165 */  null,
            /* 166 */  null,
            /* 167 */  null,
            /* 168 */  null,
            /* 169 */  null,
            /* 170 */  null,
            /* 171 */  null,
            /* 172 */  null,
            /* 173 */  null,
            /* 174 */  null,
            /* 175 */  null,
            /* 176 */  null,
            /* 177 */  null,
            /* 178 */  null,
            /* 179 */  null,
            /* 180 */  null,
            /* 181 */  null,
            /* 182 */  null,
            /* 183 */  null,
            /* 184 */  null,
            /* 185 */  null,
            /* 186 */  null,
            /* 187 */  null,
            /* 188 */  null,
            /* 189 */  null,
            /* 190 */  null,
            /* 191 */  "G-Sense Error Rate",
            /* 192 */  "Power-Off Retract Cycle",
            /* 193 */  "Load/Unload Cycle Count",
            /* 194 */  "HDA Temperature",
            /* 195 */  "Hardware ECC Recovered",
            /* 196 */  "Reallocated Event Count",
            /* 197 */  "Current Pending Sector Count",
            /* 198 */  "Offline Scan Uncorrectable Count",
            /* 199 */  "UltraDMA Chksm Error Rate",
            /* 200 */  "Write Error Rate",
            /* 201 */  "Soft Read Error Rate",
            /* 202 */  "Data Address Mark Errors",
            /* 203 */  "Run Out Cancel",
            /* 204 */  "Soft ECC Correction",
            /* 205 */  "Thermal Asperity Rate",
            /* 206 */  "Flying Height",
            /* 207 */  "Spin High Current",
            /* 208 */  "Spin Buzz",
            /* 209 */  "Offline Seek Performance",
            /* 210 */  null,
            /* 211 */  null,
            /* 212 */  null,
            /* 213 */  null,
            /* 214 */  null,
            /* 215 */  null,
            /* 216 */  null,
            /* 217 */  null,
            /* 218 */  null,
            /* 219 */  null,
            /* 220 */  "Disk Shift",
            /* 221 */  "G-Sense Error Rate",
            /* 222 */  "Loaded Hours",
            /* 223 */  "Load/Unload Retry Count",
            /* 224 */  "Load Friction",
            /* 225 */  "Load/Unload Cycle Count",
            /* 226 */  "Load-in Time",
            /* 227 */  "Torque Amplification Count",
            /* 228 */  "Power-Off Retract Count",
            /* 229 */  null,
			/* 230 */  "GMR Head Amplitude",
            /* 231 */  "Temperature",
            /* 232 */  null,
            /* 233 */  null,
            /* 234 */  null,
            /* 235 */  null,
            /* 236 */  null,
            /* 237 */  null,
            /* 238 */  null,
            /* 239 */  null,
            /* 240 */  "Head Flying Hours",
            /* 241 */  null,
            /* 242 */  null,
            /* 243 */  null,
            /* 244 */  null,
            /* 245 */  null,
            /* 246 */  null,
            /* 247 */  null,
            /* 248 */  null,
            /* 249 */  null,
            /* 250 */  "Read Error Retry Rate",
            /* 251 */  null,
            /* 252 */  null,
            /* 253 */  null,
            /* 254 */  null,
            /* 255 */  null
        };

        /// <summary>
        /// Reads a CIM date string of the form yyyymmddHHMMSS.ffffff followed by a sign and a UTC
        /// offset in minutes. The dot must sit at index 14 and the string must be longer than 17
        /// characters so that the three digits from index 15 exist; otherwise DateTime.MinValue is
        /// returned.
        /// </summary>
        public static DateTime ParseCIMDate(String dateStr)
        {
            DateTime dt = DateTime.MinValue;
            int pos = dateStr.IndexOf('.');
            if (pos != -1 && pos == 14 && dateStr.Length > 17)
            {
                int year = Convert.ToInt32(dateStr.Substring(0, 4));
                int month = Convert.ToInt32(dateStr.Substring(4, 2));
                int day = Convert.ToInt32(dateStr.Substring(6, 2));
                int hour = Convert.ToInt32(dateStr.Substring(8, 2));
                int min = Convert.ToInt32(dateStr.Substring(10, 2));
                int sec = Convert.ToInt32(dateStr.Substring(12, 2));
                // Only the first three fraction digits are kept: .123456 gives millis 123,
                // dropping the microseconds.
                int millis = Convert.ToInt32(dateStr.Substring(15, 3));

                // The UTC offset after the fraction is ignored, so the result has Kind Unspecified
                // and holds the string's own clock time. A non-digit field makes Convert throw
                // FormatException, and an impossible value such as month 13 makes this constructor
                // throw; neither is caught here, and a null string throws at IndexOf.
                dt = new DateTime(year, month, day, hour, min, sec, millis);
            }

            return dt;
        }


    }
}
