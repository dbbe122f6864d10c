/*
 * Holds one Windows event log record and converts it to and from a comma-separated line for
 * storage. ToDataString writes five fields. FromDataString splits them back and rejoins everything
 * from the fifth field on as the message, so commas inside Message survive. Event is not stored:
 * FromDataString fills it from the static eventIDs table, which maps selected event IDs to short
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace AlarmDiskShared {
    /// <summary>
    /// This class represents a System Event Log entry, and it is serializable.
    /// </summary>
    [Serializable]
    public class EventLogEx_t : IDataString {
        /// <summary>
        /// Filled once by the static constructor before any use of the type. Several descriptions
        /// repeat under different IDs, such as 0x68 and 0x205, but each key is added only once.
        /// </summary>
        public static Dictionary<long, string> eventIDs;

        public DateTime             TimeStamp           { get; set; }
        public EventLogEntryType    Type                { get; set; }
        public long                 EventID             { get; set; }
        public string               Event               { get; set; }
        public string               Source              { get; set; }
        public string               Message             { get; set; }

        /// <summary>
        /// Culture-dependent display text: the long date, a comma, and the short time.
        /// </summary>
        public string Date {
            get { return (TimeStamp.ToLongDateString() + ", " + TimeStamp.ToShortTimeString()); }
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, and an exception in a static constructor makes
        /// the type unusable, so a new ID must not already be in the table.
        /// </summary>
        static EventLogEx_t() {
            eventIDs = new Dictionary<long, string>();
            eventIDs.Add(0x68,      "Event Log was cleared");
            eventIDs.Add(0x200,     "Windows is starting up");
            eventIDs.Add(0x201,     "Windows is shutting down");
            eventIDs.Add(0x205,     "Event Log was cleared");
            eventIDs.Add(0x208,     "System Time was changed");
            eventIDs.Add(0x260,     "A user right was assigned");
            eventIDs.Add(0x270,     "User account was created");
            eventIDs.Add(0x273,     "User password was changed");
            eventIDs.Add(0x274,     "User password was set");
            eventIDs.Add(0x276,     "User account was deleted");
            eventIDs.Add(0x27C,     "Account permissions changed");
            eventIDs.Add(0x285,     "System account was created");
            eventIDs.Add(0x286,     "System account was changed");
            eventIDs.Add(0x287,     "System account was deleted");
            eventIDs.Add(0x227,     "User log on/off event");
            eventIDs.Add(0x2A8,     "User login event");
            eventIDs.Add(0x1208,    "System Time was changed");
            eventIDs.Add(0x1278,    "User account created");
            eventIDs.Add(0x1279,    "User account deleted");
            eventIDs.Add(0x127C,    "Account permissions changed");
            eventIDs.Add(0x1274,    "User password changed");
            eventIDs.Add(0x1227,    "Log off event");
            eventIDs.Add(0x1240,    "Log on event");
            eventIDs.Add(0x1273,    "User password change");
            eventIDs.Add(0x44E,     "Security Log cleared");
            eventIDs.Add(0x1270,    "User account created");
            eventIDs.Add(0x127D,    "User account deleted");
        }

        /// <summary>
        /// This function serializes the <see cref="EventLogEx_t"/> object into a data string with elements
        /// separated by commas for storage.
        /// </summary>
        /// <returns></returns>
        public string ToDataString() {
            // Source and Message are written unescaped, and a null one becomes an empty field.
            // Example: an error entry (Error is 1) with EventID 7, Source Disk and Message a,b
            // gives <binary time>,1,7,Disk,a,b; reading it back splits six pieces and rejoins
            // pieces 4 and 5 as a,b. A comma in Source would shift every later field.
            return (String.Format("{0},{1},{2},{3},{4}",
                TimeStamp.ToBinary(),
                (int)Type,
                EventID,
                Source,
                Message));
        }

        /// <summary>
        /// This function deserializes the <paramref name="buffer"/> string into an <see cref="EventLogEx_t"/>
        /// object. The string must be of proper format.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public bool FromDataString(String buffer) {
            // StringSplitOptions.None keeps empty pieces, so an empty Source or Message still
            // holds its place and the minimum of five pieces is met.
            String[] list = buffer.Split(new String[] { "," }, StringSplitOptions.None);
            if (list.Length < 5) return false;

            // If a conversion throws, the properties set before it keep their new values and the
            // method returns false.
            try {
                StringBuilder msg = new StringBuilder();
                TimeStamp = DateTime.FromBinary(Convert.ToInt64(list[0]));
                // Any integer is accepted as the entry type; no range check is made.
                Type = (EventLogEntryType)Convert.ToInt32(list[1]);
                EventID = Convert.ToInt64(list[2]);
                Source = list[3];
                for (int i = 4; i < list.Length; i++) {
                    msg.Append(list[i]);
                    if (i < (list.Length - 1))
                        msg.Append(",");
                }
                Message = msg.ToString();
            } catch {
                return false;
            }

            // An event ID missing from the table leaves Event empty.
            string text;
            Event = eventIDs.TryGetValue(EventID, out text) ? text : String.Empty;

            return true;
        }
        
        /// <summary>
        /// Returns a human-readable version of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {            
            return (String.Format("{0} Type: {1}. Source: {2}. Event ID: {3}.",
                this.TimeStamp, Type, Source, EventID));
        }
    }
}
