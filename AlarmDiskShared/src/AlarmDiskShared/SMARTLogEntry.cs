using System;
using System.Collections.Generic;
using ATA_Devices;

namespace AlarmDiskShared {
    public enum DriveCondition {
        CONNECTED,
        DISCONNECTED,
        DISCONNECTED_BUT_IGNORED
    }

    /// <summary>
    /// What identifies a drive: its model, serial number and firmware revision.
    /// </summary>
    [Serializable]
    public class DeviceIDInfo {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string Firmware { get; set; }

        public DeviceIDInfo(string model, string serialNumber, string firmware) {
            Model = model;
            SerialNumber = serialNumber;
            Firmware = firmware;
        }

        public override bool Equals(object obj) {
            DeviceIDInfo other = obj as DeviceIDInfo;
            return other != null && Model == other.Model && SerialNumber == other.SerialNumber && Firmware == other.Firmware;
        }

        public override int GetHashCode() {
            return (Model + "|" + SerialNumber + "|" + Firmware).GetHashCode();
        }

        public override string ToString() {
            return Model + " (S/N " + SerialNumber + ", F/W " + Firmware + ")";
        }
    }

    /// <summary>
    /// The SMART attributes of one drive with their thresholds. Empty when SMART could not be read.
    /// </summary>
    [Serializable]
    public class SMARTAttributes {
        public enum SimpleState { OK, NOT_AVAIL, BAD }

        [Serializable]
        public struct Attribute_t {
            public byte ID { get; set; }
            public string Name { get; set; }
            public byte Value { get; set; }
            public byte Worst { get; set; }
            public byte Threshold { get; set; }
            public long Raw { get; set; }
        }

        public List<Attribute_t> Attributes { get; private set; }

        public SMARTAttributes() {
            Attributes = new List<Attribute_t>();
        }

        /// <summary>
        /// Joins each attribute with the threshold of the same ID. ID 0 marks an empty slot.
        /// </summary>
        public SMARTAttributes(RawSMARTAttributes values, RawSMARTThreshold thresholds)
            : this() {
            for (int i = 0; i < ADDefines.MAX_SMART_COUNT; i++) {
                SMARTAttribute_t v = values.attributes[i];
                if (v.id == 0)
                    continue;
                byte threshold = 0;
                foreach (SMARTThreshold_t t in thresholds.thresholds)
                    if (t.id == v.id)
                        threshold = t.threshold;
                Attributes.Add(new Attribute_t {
                    ID = v.id,
                    Name = ADDefines.SMARTDescription[v.id] ?? ADDefines.UNK_STR,
                    Value = v.value,
                    Worst = v.worst,
                    Threshold = threshold,
                    Raw = v.RawValue
                });
            }
        }

        /// <summary>
        /// The raw value of an attribute, or -1 when the drive does not report it.
        /// </summary>
        public long GetRaw(byte id) {
            foreach (Attribute_t a in Attributes)
                if (a.ID == id)
                    return a.Raw;
            return -1;
        }

        /// <summary>
        /// BAD once any value has fallen to its non-zero threshold.
        /// </summary>
        public SimpleState IsOk {
            get {
                if (Attributes.Count == 0)
                    return SimpleState.NOT_AVAIL;
                foreach (Attribute_t a in Attributes)
                    if (a.Threshold != 0 && a.Value <= a.Threshold)
                        return SimpleState.BAD;
                return SimpleState.OK;
            }
        }
    }

    /// <summary>
    /// A drive as the service logged it: its identity, state, power cycle counts and SMART data.
    /// </summary>
    [Serializable]
    public class SMARTLogEntry {
        public DeviceIDInfo DeviceID { get; set; }
        public DriveCondition Condition { get; set; }
        /// <summary>
        /// The power cycle count now, and the one logged at the last start (0: none logged).
        /// </summary>
        public long PCC { get; set; }
        public long PrevPCC { get; set; }
        public bool HasPCCMismatch { get; set; }
        /// <summary>
        /// DateTime.ToBinary of the moment the user ignored this disconnected drive; 0 if never.
        /// </summary>
        public long IgnoreDate { get; set; }
        public SMARTAttributes Attributes { get; set; }

        public SMARTLogEntry() {
            Attributes = new SMARTAttributes();
        }
    }
}
