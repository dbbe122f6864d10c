using System;
using System.Collections.Generic;
using ATA_Devices;
using AlarmDiskShared;

namespace AlarmDiskService {
    /// <summary>
    /// Compares the drives present at this start with the ones logged at the last start.
    /// </summary>
    public static class DriveCheck {
        /// <summary>
        /// Returns the new log; the alerts raised go to alerts. logged loses the drives found.
        /// </summary>
        public static List<SMARTLogEntry> Run(List<SMARTLogEntry> logged, List<Alert> alerts) {
            List<SMARTLogEntry> drives = new List<SMARTLogEntry>();
            using (DriveInterface di = new DriveInterface()) {
                for (int i = 0; i < di.DriveCount; i++) {
                    SMARTLogEntry entry = new SMARTLogEntry();
                    entry.DeviceID = new DeviceIDInfo(di.GetDriveModelNum(i), di.GetDriveSerialNum(i), di.GetDriveFirmRev(i));
                    RawSMARTAttributes values = null;
                    RawSMARTThreshold thresholds = null;
                    // Left empty (NOT_AVAIL) when SMART cannot be read.
                    if (di.SmartEnable(i) && di.GetSmartAttributes(i, ref values) && di.GetSmartThresholds(i, ref thresholds))
                        entry.Attributes = new SMARTAttributes(values, thresholds);
                    entry.PCC = entry.Attributes.GetRaw(12);

                    SMARTLogEntry last = logged.Find(e => entry.DeviceID.Equals(e.DeviceID));
                    if (last != null) {
                        // A normal restart leaves the count equal or one higher; anything else
                        // means the drive was powered up elsewhere.
                        entry.PrevPCC = last.PCC;
                        entry.HasPCCMismatch = entry.PCC != last.PCC && entry.PCC != last.PCC + 1;
                        if (entry.HasPCCMismatch)
                            alerts.Add(new DeviceAlert(EnumAlert.DRIVE_PCC_MISMATCH, entry.DeviceID));
                        logged.Remove(last);
                    }
                    drives.Add(entry);
                }
            }

            // The logged drives left are gone. Each raises its alert at the first start that
            // misses it, and keeps its last count for when it comes back.
            foreach (SMARTLogEntry gone in logged) {
                if (gone.Condition == DriveCondition.CONNECTED) {
                    gone.Condition = DriveCondition.DISCONNECTED;
                    alerts.Add(new DeviceAlert(EnumAlert.DRIVE_DISCONNECTED, gone.DeviceID));
                }
                gone.HasPCCMismatch = false;
                drives.Add(gone);
            }
            return drives;
        }
    }
}
