using System;
using System.Collections.Generic;

namespace AlarmDiskShared {
    public enum AlertWarning { None, Minor, Moderate, Severe }

    /// <summary>
    /// Which Alert class an EnumAlert is raised with, and so what its argument is.
    /// </summary>
    public enum AlertClassType { StringClass, PathClass, DeviceClass }

    public enum EnumAlert {
        NoAlerts,
        NoAcceptedAlerts,
        REMOVE_CHILD,
        DRIVE_DISCONNECTED,
        DRIVE_PCC_MISMATCH
    }

    [Serializable]
    public class AlertInfo {
        public AlertWarning Warning { get; private set; }
        public AlertClassType Type { get; private set; }
        public string Description { get; private set; }

        public AlertInfo(AlertWarning warning, AlertClassType type, string description) {
            Warning = warning;
            Type = type;
            Description = description;
        }
    }

    /// <summary>
    /// An alert shown to the user. DataString writes it as one line and InstanceFromDataString
    /// reads any of the alert classes back from it: tag|type|time|accepted|extra fields|message.
    /// </summary>
    [Serializable]
    public class Alert {
        public static readonly Dictionary<Enum, AlertInfo> AlertsDictionary = new Dictionary<Enum, AlertInfo> {
            { EnumAlert.NoAlerts, new AlertInfo(AlertWarning.None, AlertClassType.StringClass, "No alerts") },
            { EnumAlert.NoAcceptedAlerts, new AlertInfo(AlertWarning.None, AlertClassType.StringClass, "No accepted alerts") },
            { EnumAlert.REMOVE_CHILD, new AlertInfo(AlertWarning.Minor, AlertClassType.PathClass, "Subfolders are no longer watched") },
            { EnumAlert.DRIVE_DISCONNECTED, new AlertInfo(AlertWarning.Moderate, AlertClassType.DeviceClass, "A logged drive is no longer connected") },
            { EnumAlert.DRIVE_PCC_MISMATCH, new AlertInfo(AlertWarning.Severe, AlertClassType.DeviceClass, "The drive was powered up elsewhere since the last start") }
        };

        private const char SEP = '|';

        public string Message { get; set; }
        public EnumAlert Type { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime AcceptedDate { get; set; }

        public Alert() {
            Message = String.Empty;
            TimeStamp = DateTime.Now;
            AcceptedDate = DateTime.MinValue;
        }

        public string Description {
            get { return AlertsDictionary[Type].Description; }
        }

        public void Accept() {
            AcceptedDate = DateTime.Now;
        }

        protected virtual string Tag { get { return "A"; } }
        protected virtual string[] Extra { get { return new string[0]; } }
        protected virtual void SetExtra(string[] extra) { }

        public string DataString() {
            List<string> fields = new List<string> {
                Tag, ((int)Type).ToString(), TimeStamp.ToBinary().ToString(), AcceptedDate.ToBinary().ToString()
            };
            fields.AddRange(Extra);
            fields.Add(Message);
            return String.Join(SEP.ToString(), fields.ToArray());
        }

        /// <summary>
        /// Returns null for a string that no alert class wrote.
        /// </summary>
        public static Alert InstanceFromDataString(string data) {
            if (data == null)
                return null;
            string[] head = data.Split(new char[] { SEP }, 2);
            Alert alert;
            switch (head[0]) {
                case "A": alert = new Alert(); break;
                case "F": alert = new FsysAlert(String.Empty); break;
                case "D": alert = new DeviceAlert(EnumAlert.DRIVE_DISCONNECTED, null); break;
                case "N": alert = new NoAlert(EnumAlert.NoAlerts); break;
                default: return null;
            }
            int extraCount = alert.Extra.Length;
            string[] fields = data.Split(new char[] { SEP }, 5 + extraCount);
            if (fields.Length != 5 + extraCount)
                return null;
            try {
                int type = Convert.ToInt32(fields[1]);
                if (!Enum.IsDefined(typeof(EnumAlert), type))
                    return null;
                alert.Type = (EnumAlert)type;
                alert.TimeStamp = DateTime.FromBinary(Convert.ToInt64(fields[2]));
                alert.AcceptedDate = DateTime.FromBinary(Convert.ToInt64(fields[3]));
            } catch {
                return null;
            }
            string[] extra = new string[extraCount];
            Array.Copy(fields, 4, extra, 0, extraCount);
            alert.SetExtra(extra);
            alert.Message = fields[4 + extraCount];
            return alert;
        }

        public override string ToString() {
            return Message;
        }
    }

    /// <summary>
    /// An alert about a watched folder; its message is the folder's path.
    /// </summary>
    [Serializable]
    public class FsysAlert : Alert {
        public FsysAlert(string path) {
            Message = path;
        }

        public string Path { get { return Message; } }

        protected override string Tag { get { return "F"; } }
    }

    /// <summary>
    /// An alert about a drive.
    /// </summary>
    [Serializable]
    public class DeviceAlert : Alert {
        public DeviceIDInfo Device { get; private set; }

        public DeviceAlert(EnumAlert type, DeviceIDInfo device) {
            Type = type;
            Device = device;
            if (device != null)
                Message = device.ToString();
        }

        protected override string Tag { get { return "D"; } }
        protected override string[] Extra {
            get {
                if (Device == null)
                    return new string[3];
                return new string[] { Device.Model, Device.SerialNumber, Device.Firmware };
            }
        }
        protected override void SetExtra(string[] extra) {
            Device = new DeviceIDInfo(extra[0], extra[1], extra[2]);
        }
    }

    /// <summary>
    /// The placeholder shown in an empty alert list.
    /// </summary>
    [Serializable]
    public class NoAlert : Alert {
        public NoAlert(EnumAlert type) {
            Type = type;
            Message = AlertsDictionary[type].Description;
        }

        protected override string Tag { get { return "N"; } }
    }
}
