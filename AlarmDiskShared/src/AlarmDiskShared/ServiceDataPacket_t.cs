using System;
using System.Collections.Generic;

namespace AlarmDiskShared {
    /// <summary>
    /// Everything the service answers to INIT, gathered by AlarmDiskPipeClient.
    /// </summary>
    [Serializable]
    public class ServiceDataPacket_t {
        public List<SMARTLogEntry> devices;
        public List<Alert> alerts;
        public List<FileSysWatchPacket> fsysPaths;
        public StartStopTimeLists startStopTimes;
    }

    /// <summary>
    /// A folder the UI watches for file changes.
    /// </summary>
    [Serializable]
    public class FileSysWatchPacket {
        public string path;
        public bool subdirectories;

        public FileSysWatchPacket(string path, bool subdirectories) {
            this.path = path;
            this.subdirectories = subdirectories;
        }
    }

    /// <summary>
    /// The times the service started and stopped, oldest first.
    /// </summary>
    [Serializable]
    public class StartStopTimeLists {
        public List<DateTime> StartTimes { get; set; }
        public List<DateTime> StopTimes { get; set; }

        public StartStopTimeLists() {
            StartTimes = new List<DateTime>();
            StopTimes = new List<DateTime>();
        }
    }

    /// <summary>
    /// The date filter of the file change list.
    /// </summary>
    public enum Range {
        All,
        Before,
        On,
        After,
        Between
    }
}
