using System;
using System.IO;

namespace AlarmDisk
{
    /// <summary>
    /// One change seen in a watched folder, as the file change list shows it. Serializable, as
    /// MainWindow keeps the list in FileSysWatch.dataPath across runs.
    /// </summary>
    [Serializable]
    public class FileSysChange_t
    {
        public WatcherChangeTypes Type { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public string FileDisplayString { get; private set; }

        public DateTime DateOnly
        {
            get { return TimeStamp.Date; }
        }

        public FileSysChange_t(WatcherChangeTypes type, string fileDisplayString)
        {
            Type = type;
            TimeStamp = DateTime.Now;
            FileDisplayString = fileDisplayString;
        }
    }
}
