// Stand-in for WMI's System.Management (the framework's assembly on Windows; Mono's throws
// NotImplementedException). Only the members AlarmDisk calls, answered from this machine:
// Win32_Process (and its GetOwner) from /proc; Win32_OperatingSystem from /etc/os-release and /proc;
// Win32_ProcessStartTrace / Win32_ProcessStopTrace by watching /proc; the __InstanceModificationEvent
// of Win32_OperatingSystem every WITHIN seconds. Any other class throws ManagementException, as WMI does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management {
    public class ManagementException : SystemException {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject : IDisposable {
        internal Dictionary<string, object> m_props;

        // Pairs of property name and value; WMI property names ignore case.
        internal ManagementBaseObject(params object[] nameValues) {
            if (nameValues != null) SetProperties(nameValues);
        }

        internal void SetProperties(object[] nameValues) {
            m_props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < nameValues.Length; i += 2)
                m_props[(string)nameValues[i]] = nameValues[i + 1];
        }

        public object this[string propertyName] {
            get { return GetPropertyValue(propertyName); }
        }

        public virtual object GetPropertyValue(string propertyName) {
            object value;
            if (!m_props.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject {
        private int m_pid = -1;

        /// <summary>
        /// Binds to "Win32_Process.Handle='N'"; the properties are read at first use, and a
        /// process that is gone, or any other path, throws ManagementException there.
        /// </summary>
        public ManagementObject(string path) : base(null) {
            Match m = Regex.Match(path, @"^\s*Win32_Process\.Handle\s*=\s*'(\d+)'\s*$", RegexOptions.IgnoreCase);
            if (m.Success) m_pid = Int32.Parse(m.Groups[1].Value);
        }

        internal ManagementObject(int pid, params object[] nameValues) : base(nameValues) {
            m_pid = pid;
        }

        public override object GetPropertyValue(string propertyName) {
            if (m_props == null)
                SetProperties(Machine.Process(m_pid));
            return base.GetPropertyValue(propertyName);
        }

        // The third parameter is WMI's InvokeMethodOptions, which the code passes as null.
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options) {
            if (m_pid < 0 || String.Compare(methodName, "GetOwner", true) != 0)
                throw new ManagementException("Invalid method");
            return new ManagementBaseObject(Machine.Owner(m_pid));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private List<ManagementObject> m_items;

        internal ManagementObjectCollection(List<ManagementObject> items) {
            m_items = items;
        }

        public IEnumerator GetEnumerator() {
            return m_items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable {
        private string m_query;

        public ManagementObjectSearcher(string queryString) {
            m_query = queryString;
        }

        // Every scope the code names is root\CIMV2, which holds both classes answered here.
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectCollection Get() {
            List<ManagementObject> items = new List<ManagementObject>();
            // Only the class after FROM is used: the WHERE clause and the selected property list
            // are ignored, so every process comes back with all its properties, whereas WMI
            // filters rows by WHERE and returns only the selected properties.
            string cls = Machine.Wql(m_query, @"\bFROM\s+(\w+)");
            if (String.Compare(cls, "Win32_Process", true) == 0) {
                foreach (int pid in Machine.Pids()) {
                    try {
                        items.Add(new ManagementObject(pid, Machine.Process(pid)));
                    } catch (ManagementException) { }   // ended while the list was read
                }
            } else if (String.Compare(cls, "Win32_OperatingSystem", true) == 0) {
                items.Add(new ManagementObject(-1, Machine.OperatingSystem()));
            } else {
                throw new ManagementException("Invalid class");
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose() { }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Polls on a background thread: /proc every 500 ms for the process traces, the operating
    /// system every WITHIN seconds for its modification event.
    /// </summary>
    public class ManagementEventWatcher : IDisposable {
        private string m_query;
        private Thread m_thread;
        private ManualResetEvent m_stop;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(string query) {
            m_query = query;
        }

        public void Start() {
            Stop();
            string cls = Machine.Wql(m_query, @"\bFROM\s+(\w+)");
            string within = Machine.Wql(m_query, @"\bWITHIN\s+(\d+(\.\d+)?)");
            int interval = 500;
            Func<List<ManagementBaseObject>> poll;
            bool starts = String.Compare(cls, "Win32_ProcessStartTrace", true) == 0;
            if (starts || String.Compare(cls, "Win32_ProcessStopTrace", true) == 0) {
                Dictionary<int, string> last = Machine.ProcessNames(null);
                poll = () => {
                    Dictionary<int, string> now = Machine.ProcessNames(last);
                    List<ManagementBaseObject> events = new List<ManagementBaseObject>();
                    foreach (KeyValuePair<int, string> p in (starts ? now : last))
                        if (!(starts ? last : now).ContainsKey(p.Key))
                            events.Add(new ManagementBaseObject("ProcessID", (uint)p.Key, "ProcessName", p.Value));
                    last = now;
                    return events;
                };
            } else if (String.Compare(cls, "__InstanceModificationEvent", true) == 0 && within != null
                    && String.Compare(Machine.Wql(m_query, @"\bISA\s+'(\w+)'"), "Win32_OperatingSystem", true) == 0) {
                interval = (int)(Double.Parse(within, CultureInfo.InvariantCulture) * 1000);
                // An event is raised every interval even when nothing in the operating system
                // changed, whereas WMI raises __InstanceModificationEvent only when a property of
                // the instance changes.
                poll = () => new List<ManagementBaseObject> {
                    new ManagementBaseObject("TargetInstance", new ManagementBaseObject(Machine.OperatingSystem())) };
            } else {
                throw new ManagementException("Invalid class");
            }

            ManualResetEvent stop = m_stop = new ManualResetEvent(false);
            m_thread = new Thread(() => {
                while (!stop.WaitOne(interval)) {
                    foreach (ManagementBaseObject e in poll()) {
                        // As in WMI, an exception thrown by a handler does not stop the delivery.
                        try {
                            EventArrivedEventHandler handler = EventArrived;
                            if (handler != null) handler(this, new EventArrivedEventArgs(e));
                        } catch { }
                    }
                }
            });
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        public void Stop() {
            if (m_thread != null) {
                m_stop.Set();
                if (m_thread != Thread.CurrentThread) m_thread.Join();
                m_thread = null;
            }
        }

        public void Dispose() {
            Stop();
        }
    }

    /// <summary>
    /// What the WMI classes read from this machine.
    /// </summary>
    internal static class Machine {
        [DllImport("libc")]
        private static extern IntPtr readlink(string path, byte[] buf, IntPtr bufsiz);
        [DllImport("libc")]
        private static extern IntPtr sysconf(int name);
        private const int _SC_CLK_TCK = 2;

        internal static string Wql(string query, string pattern) {
            Match m = Regex.Match(query, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        internal static List<int> Pids() {
            List<int> pids = new List<int>();
            int pid;
            foreach (string dir in Directory.GetDirectories("/proc"))
                if (Int32.TryParse(Path.GetFileName(dir), out pid)) pids.Add(pid);
            return pids;
        }

        /// <summary>
        /// Each running process's name, kept from <paramref name="last"/> for those already in it.
        /// </summary>
        internal static Dictionary<int, string> ProcessNames(Dictionary<int, string> last) {
            Dictionary<int, string> names = new Dictionary<int, string>();
            string name;
            foreach (int pid in Pids())
                if ((last != null && last.TryGetValue(pid, out name)) || (name = Read(pid, "comm")) != null)
                    names[pid] = name.TrimEnd('\n');
            return names;
        }

        // WMI's CIM datetime: local time, then the offset from UTC in minutes.
        internal static string CimDate(DateTime utc) {
            DateTime local = utc.ToLocalTime();
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }

        private static string Read(int pid, string file) {
            try {
                return File.ReadAllText("/proc/" + pid + "/" + file);
            } catch {
                return null;
            }
        }

        private static string Link(string path) {
            byte[] buf = new byte[4096];
            int n = (int)readlink(path, buf, (IntPtr)buf.Length);
            return (n < 0) ? null : Encoding.UTF8.GetString(buf, 0, n);
        }

        private static DateTime BootTime() {
            foreach (string line in File.ReadAllLines("/proc/stat"))
                if (line.StartsWith("btime "))
                    return DateTimeOffset.FromUnixTimeSeconds(Int64.Parse(line.Substring(6))).UtcDateTime;
            return DateTime.MinValue;
        }

        internal static object[] Process(int pid) {
            string stat = Read(pid, "stat");
            string name = Read(pid, "comm");
            if (stat == null || name == null)
                throw new ManagementException("Not found");
            // The name in brackets may hold spaces and brackets, so the fields are counted from
            // the last ')': f[0] is field 3 of proc(5), the parent field 4, the session field 6,
            // the start time (clock ticks after boot) field 22.
            string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            double ticks = (double)sysconf(_SC_CLK_TCK);
            string cmd = Read(pid, "cmdline");
            cmd = (cmd == null) ? null : cmd.TrimEnd('\0').Replace('\0', ' ');
            object handles = null;
            try {
                handles = (uint)Directory.GetFileSystemEntries("/proc/" + pid + "/fd").Length;
            } catch { }
            return new object[] {
                "Caption", name.TrimEnd('\n'),
                "Handle", pid.ToString(),
                "ProcessID", (uint)pid,
                "ParentProcessID", UInt32.Parse(f[1]),
                "SessionID", UInt32.Parse(f[3]),
                "ExecutablePath", Link("/proc/" + pid + "/exe"),
                "HandleCount", handles,
                "CommandLine", (cmd == "") ? null : cmd,
                "CreationDate", CimDate(BootTime().AddSeconds(UInt64.Parse(f[19]) / ticks)) };
        }

        // GetOwner: the effective user of the process (its /etc/passwd name) on this host.
        internal static object[] Owner(int pid) {
            string status = Read(pid, "status");
            if (status == null)
                throw new ManagementException("Not found");
            string uid = Regex.Match(status, @"^Uid:\s+\d+\s+(\d+)", RegexOptions.Multiline).Groups[1].Value;
            string user = uid;
            foreach (string line in File.ReadAllLines("/etc/passwd")) {
                string[] p = line.Split(':');
                if (p.Length > 2 && p[2] == uid) {
                    user = p[0];
                    break;
                }
            }
            return new object[] { "ReturnValue", 0u, "User", user, "Domain", Environment.MachineName };
        }

        internal static object[] OperatingSystem() {
            string caption = null;
            foreach (string line in File.ReadAllLines("/etc/os-release"))
                if (line.StartsWith("PRETTY_NAME="))
                    caption = line.Substring(12).Trim('"', '\'');
            // machine-id(5): written when the system is installed or first booted.
            string installDate = File.Exists("/etc/machine-id")
                ? CimDate(File.GetLastWriteTimeUtc("/etc/machine-id")) : null;
            return new object[] {
                "Caption", caption,
                "ServicePackMajorVersion", (ushort)0,   // Linux has no service packs
                "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                "BuildNumber", File.ReadAllText("/proc/sys/kernel/osrelease").Trim(),
                "InstallDate", installDate,
                "LastBootUpTime", CimDate(BootTime()) };
        }
    }
}
