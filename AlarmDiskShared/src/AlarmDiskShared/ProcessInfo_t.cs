using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace AlarmDiskShared {
    /// <summary>
    /// Basic information regarding a process running on the machine.
    /// </summary>
    [Serializable]
    public class ProcessInfo_t : IDataString {
        public ProcessType PType { get; set; }
        public int ProcessID { get; set; }
        /// <summary>
        /// When Parent is set, ParentProcessID is read from it and writes to ParentProcessID are
        /// ignored.
        /// </summary>
        public ProcessInfo_t Parent { get; set; }
        public int ParentProcessID {
            get { return (Parent == null) ? m_parentProcessID : Parent.ProcessID; }
            set {
                if (Parent == null)
                    m_parentProcessID = value;
            }
        }
        public int HandleCount { get; set; }
        public int SessionID { get; set; }
        public string Name { get; set; }
        public string User { get; set; }
        public string Domain { get; set; }
        public string CommandLine { get; set; }
        public string ExePath { get; set; }
        public DateTime CreationDate { get; set; }

        public int m_parentProcessID;

        /// <summary>
        /// Constructor that creates an empty default object.
        /// </summary>
        public ProcessInfo_t() {
            // The values -1, empty and MinValue mean "not known". The WMI constructor leaves them
            // in place for any property that comes back null.
            PType = ProcessType.Unknown;
            ProcessID = (-1);
            Parent = null;
            m_parentProcessID = (-1);
            HandleCount = (-1);
            SessionID = (-1);
            Name = String.Empty;
            User = String.Empty;
            Domain = String.Empty;
            CommandLine = String.Empty;
            ExePath = String.Empty;
            CreationDate = DateTime.MinValue;
        }
        /// <summary>
        /// Constructor that creates the object from a WMI query result
        /// and the outparameter of invoking "GetOwner" on the same process.
        /// </summary>
        /// <param name="item"></param>
        public ProcessInfo_t(ManagementBaseObject item)
            : this() {
            // Each WMI property is copied only when it is non-null, so missing ones keep the
            // defaults set by this().
            if (item["Caption"] != null)            Name = item["Caption"].ToString();
            if (item["ProcessID"] != null)          ProcessID = Convert.ToInt32(item["ProcessID"]);
            if (item["ParentProcessID"] != null)    ParentProcessID = Convert.ToInt32(item["ParentProcessID"]);
            if (item["SessionID"] != null)          SessionID = Convert.ToInt32(item["SessionID"]);
            if (item["ExecutablePath"] != null)     ExePath = item["ExecutablePath"].ToString();
            if (item["HandleCount"] != null)        HandleCount = Convert.ToInt32(item["HandleCount"]);
            if (item["CommandLine"] != null)        CommandLine = item["CommandLine"].ToString();
            if (item["CreationDate"] != null)       CreationDate = ADDefines.ParseCIMDate(item["CreationDate"].ToString());
            if (item["Handle"] != null) {
                string handle = item["Handle"].ToString();
                // GetOwner has to be invoked on a bound Win32_Process object, which is built here
                // from the Handle value of the query result.
                using (ManagementObject findUser = new ManagementObject("Win32_Process.Handle='" + handle + "'")) {
                    // Any exception from GetOwner is ignored, and User and Domain then stay empty.
                    try {
                        using (ManagementBaseObject OutParams = findUser.InvokeMethod("GetOwner", null, null)) {
                            if (OutParams != null) {
                                if (OutParams["User"] != null)   User = OutParams["User"].ToString();
                                if (OutParams["Domain"] != null) Domain = OutParams["Domain"].ToString();
                            }
                        }
                    } catch {}
                }
            }
        }

        /// <summary>
        /// Returns true only when User, Domain, CommandLine and ExePath all match, using
        /// culture-sensitive, case-sensitive comparison. IDs, Name and CreationDate are not
        /// compared, so the same program started again compares equal.
        /// </summary>
        public bool Compare(ProcessInfo_t item) {
            return (String.Compare(User, item.User) == 0 &&
                String.Compare(Domain, item.Domain) == 0 &&
                String.Compare(CommandLine, item.CommandLine) == 0 &&
                String.Compare(ExePath, item.ExePath) == 0);
        }
        
        /// <summary>
        /// Returns a human-readable view of the process information.
        /// </summary>
        /// <returns></returns>
        public string ToVisualString() {
            // Any ProcessType other than the three below gets a blank marker.
            string type = " ";
            if (PType == ProcessType.ActiveBaseline) type = "P";
            else if (PType == ProcessType.ActiveOnly) type = "A";
            else if (PType == ProcessType.BaselineOnly) type = "I";
  
            // Each column is left-aligned to 30 characters. Longer values are not cut and push the
            // following columns to the right.
            return (String.Format("{0} {1,-30} {2,-30} {3,-30}", type, Name, User, Domain));
        }

        /// <summary>
        /// Parses the given <paramref name="buffer"/> to create a populated
        /// ProcessInfo_t object. Uses a self-chosen format.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public bool FromDataString(String buffer) {
            // Field 0 is the empty text before the leading comma that ToDataString writes. Data
            // therefore starts at index 1, and eleven fields are needed. More than eleven means a
            // text field holds a comma, and ToDataString then quoted the text fields.
            String[] strings = buffer.Split(new Char[] { ',' });
            bool result = false;
            if (strings.Length > 11)
                strings = SplitQuoted(buffer);

            try {
                if (strings.Length >= 11) {
                    ProcessID = Convert.ToInt32(strings[1]);
                    ParentProcessID = Convert.ToInt32(strings[2]);
                    HandleCount = Convert.ToInt32(strings[3]);
                    SessionID = Convert.ToInt32(strings[4]);
                    Name = strings[5];
                    CommandLine = strings[6];
                    ExePath = strings[7];
                    User = strings[8];
                    Domain = strings[9];
                    CreationDate = DateTime.FromBinary(Convert.ToInt64(strings[10]));
                    // Every process read back from a stored string is marked BaselineOnly.
                    PType = ProcessType.BaselineOnly;
                    result = true;
                }
            } catch {}

            return result;
        }

        /// <summary>
        /// Writes the information in this object to a format that can be later
        /// read back to recreate the same object using <see cref="FromDataString"/>.
        /// </summary>
        /// <returns></returns>
        public string ToDataString() {
            // The leading comma leaves field 0 empty. Example:
            // ",4,0,120,0,name,cmd,path,user,dom,<binary date>". CreationDate is written with
            // ToBinary and read back with FromBinary. Where a text field holds a comma, every text
            // field is quoted, with its quotes doubled: ,4,0,120,0,"name","a,b",...
            bool quote = (Name + CommandLine + ExePath + User + Domain).Contains(",");
            return ","
                + ProcessID.ToString() + ","
                + ParentProcessID.ToString() + ","
                + HandleCount.ToString() + ","
                + SessionID.ToString() + ","
                + Quote(Name, quote) + ","
                + Quote(CommandLine, quote) + ","
                + Quote(ExePath, quote) + ","
                + Quote(User, quote) + ","
                + Quote(Domain, quote) + ","
                + CreationDate.ToBinary().ToString();
        }

        private static string Quote(string text, bool quote) {
            return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>
        /// Splits a record at the commas that stand outside quotes, and unquotes its fields.
        /// </summary>
        private static String[] SplitQuoted(String buffer) {
            List<String> fields = new List<String>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < buffer.Length; i++) {
                if (buffer[i] == '"' && quoted && i + 1 < buffer.Length && buffer[i + 1] == '"')
                    field.Append(buffer[++i]);
                else if (buffer[i] == '"')
                    quoted = !quoted;
                else if (buffer[i] == ',' && !quoted) {
                    fields.Add(field.ToString());
                    field.Length = 0;
                } else
                    field.Append(buffer[i]);
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
