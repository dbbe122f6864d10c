/*
 * Keeps the current and accepted alert lists for the UI and persists each to its own file through
 * BELBEFENCryptWriter and BELBEFENCryptReader. The constructor loads both files. Add appends a
 * record and remembers its start offset in m_Locations. Accept copies the alert to the accepted
 * file and zeroes the byte four past that offset in the data file. UpdateWarningCount keeps the
 * severity counters in step and drives the tray callback. An empty list holds a single NoAlert
 * placeholder, tracked by m_noAlerts or m_noAccepted, which is removed before the next real entry
 * is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlarmDiskShared;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AlarmDisk
{
    public class AlertWatch : INotifyPropertyChanged
    {
        public ObservableCollection<Alert> Alerts { get; set; }
        public ObservableCollection<Alert> Accepted { get; set; }

        /// <summary>
        /// Pairs each alert loaded or added in this session with the byte offset where its record
        /// starts in dataFile; Accept needs that offset to mark the record. Accepted alerts are not
        /// tracked here.
        /// </summary>
        private List<alertFileLocation_t> m_Locations;
        private int m_minorCount;
        private int m_moderateCount;
        private int m_severeCount;
        /// <summary>
        /// True while Alerts holds only the NoAlerts placeholder.
        /// </summary>
        private bool m_noAlerts;
        /// <summary>
        /// True while Accepted holds only the NoAcceptedAlerts placeholder; CanSaveAlerts reads it.
        /// </summary>
        private bool m_noAccepted;
        private int m_acceptedAlertTabIdx;
        private event PropertyChangedEventHandler m_propertyChanged;
        /// <summary>
        /// Invoked without a null check whenever a count changes, including while the constructor
        /// loads alerts, so it must be supplied.
        /// </summary>
        public UpdateSystemTrayDelegate UpdateSystemTray;

        public int AcceptedAlertTabIdx
        {
            get { return m_acceptedAlertTabIdx; }
            set
            {
                m_acceptedAlertTabIdx = value;
                // CanSaveAlerts depends on the tab index, so bindings are told to re-read it.
                NotifyPropertyChanged("CanSaveAlerts");
            }
        }

        public bool CanSaveAlerts
        {
            get
            {
                // Saving needs real accepted entries and the first tab selected. For example, tab
                // index 1 gives false, and so does a list holding only the placeholder.
                if (m_noAccepted || AcceptedAlertTabIdx != 0)
                    return false;
                return true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { m_propertyChanged += value; }
            remove { m_propertyChanged -= value; }
        }

        public void NotifyPropertyChanged(String name)
        {
            if (m_propertyChanged != null)
                m_propertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public int MinorAlertCount
        {
            get { return m_minorCount; }
        }
        public int ModerateAlertCount
        {
            get { return m_moderateCount; }
        }
        public int SevereAlertCount
        {
            get { return m_severeCount; }
        }

        /// <summary>
        /// Holds the current alerts. Add appends records here, and Accept and InvalidateDataPackets
        /// mark them in place.
        /// </summary>
        public String dataFile = ADDefines.COMMON_APPDATA + "\\strla.dat";
        /// <summary>
        /// Holds the accepted alerts. Accept appends to it and ClearAlertData truncates it.
        /// </summary>
        public String acceptedDataFileStr = ADDefines.COMMON_APPDATA + "\\strlaf.dat";

        public AlertWatch(UpdateSystemTrayDelegate del)
        {
            Alerts = new ObservableCollection<Alert>();
            Accepted = new ObservableCollection<Alert>();
            m_Locations = new List<alertFileLocation_t>();
            UpdateSystemTray = del;
            LoadAlerts();
        }

        /// <summary>
        /// Adds or subtracts one from the counter for w, then reports the highest level whose
        /// counter is positive. Counters above the reported level are reset to zero, so a count
        /// pushed below zero is clamped. Example: with severe 0 and moderate 2, decrementing Severe
        /// gives severe -1; that is reset to 0 and Moderate is reported.
        /// </summary>
        private void UpdateWarningCount(AlertWarning w, bool increment)
        {
            int value = 1;
            if (!increment)
                value = -1;

            if(w == AlertWarning.Minor)
                m_minorCount += value;
            else if(w == AlertWarning.Moderate)
                m_moderateCount += value;
            else if(w == AlertWarning.Severe)
                m_severeCount += value;

            if (m_severeCount > 0)
                UpdateSystemTray(AlertWarning.Severe);
            else if (m_moderateCount > 0)
            {
                m_severeCount = 0;
                UpdateSystemTray(AlertWarning.Moderate);
            }
            else if (m_minorCount > 0)
            {
                m_severeCount = 0;
                m_moderateCount = 0;
                UpdateSystemTray(AlertWarning.Minor);
            }
            else
            {
                m_severeCount = 0;
                m_moderateCount = 0;
                m_minorCount = 0;
                UpdateSystemTray(AlertWarning.None);
            }

            NotifyPropertyChanged("MinorAlertCount");
            NotifyPropertyChanged("ModerateAlertCount");
            NotifyPropertyChanged("SevereAlertCount");
        }

        public void Add(Alert alert)
        {
            try
            {
                // Append mode puts the stream at the end of the file, so the Position read before
                // the write is the new record's start offset.
                using (BELBEFENCryptWriter writer = new BELBEFENCryptWriter(new FileStream(dataFile, FileMode.Append)))
                {
                    long loc = writer.BaseStream.Position;
                    writer.WriteLine(alert.DataString());
                    m_Locations.Add(new alertFileLocation_t(alert, loc));
                }
                // The first real alert replaces the placeholder.
                if (m_noAlerts)
                {
                    m_noAlerts = false;
                    Alerts.Clear();
                }
                Alerts.Add(alert);
                // Reached only after the record was written. If the write fails, the exception
                // skips this and the alert is dropped without notice.
                UpdateWarningCount(Alert.AlertsDictionary[alert.Type].Warning, true);
            }
            catch { }
        }

        public void AddRange(IList<Alert> alerts)
        {
            try
            {
                // Add catches its own exceptions, so one failing alert does not stop the rest.
                foreach (Alert alert in alerts)
                    Add(alert);
            }
            catch { }
        }

        public void CreateAlert(EnumAlert type)
        {
            // Passes an empty string, which suits string and path alerts. A device alert type gets
            // no alert, because the argument is not a DeviceIDInfo.
            CreateAlert(type, "");
        }

        public void CreateAlert(EnumAlert type, Object arg)
        {
            Alert alert = null;
            AlertInfo alertInfo = Alert.AlertsDictionary[type];

            // The alert class comes from the dictionary entry, and the argument must match it: a
            // string for StringClass and PathClass, or a DeviceIDInfo for DeviceClass. A mismatch
            // or a null argument creates nothing.
            if (alertInfo != null && arg != null)
            {
                if (alertInfo.Type == AlertClassType.StringClass && arg is String)
                {
                    alert = new Alert();
                    alert.Message = arg as string;
                    alert.Type = type;
                }
                else if (alertInfo.Type == AlertClassType.PathClass && arg is String)
                {
                    alert = new FsysAlert(arg as string);
                    alert.Type = type;
                }
                else if (alertInfo.Type == AlertClassType.DeviceClass && arg is DeviceIDInfo)
                    alert = new DeviceAlert(type, arg as DeviceIDInfo);
            }
            if(alert != null)
                Add(alert);
        }

        private void LoadAlerts()
        {
            try
            {
                // Holds the offsets of records that could not be parsed. They are marked only
                // after each reader is closed, since InvalidateDataPackets opens the same file
                // again.
                List<long> badDataPositions = new List<long>();
                String alertString;
                // OpenOrCreate makes sure the file exists, which InvalidateDataPackets needs
                // because it opens with FileMode.Open.
                using (BELBEFENCryptReader reader = new BELBEFENCryptReader(new FileStream(dataFile, FileMode.OpenOrCreate)))
                {
                    long readPosition;
                    while ((alertString = reader.ReadLine(out readPosition)) != null)
                    {
                        Alert alert = Alert.InstanceFromDataString(alertString);
                        if (alert != null)
                        {
                            Alerts.Add(alert);
                            m_Locations.Add(new alertFileLocation_t(alert, readPosition));
                            // Counts are rebuilt from the loaded alerts, so the tray state matches
                            // the file.
                            UpdateWarningCount(Alert.AlertsDictionary[alert.Type].Warning, true);
                        }
                        else
                            badDataPositions.Add(readPosition);
                    }
                }
                InvalidateDataPackets(badDataPositions, dataFile);
                badDataPositions.Clear();
                if (Alerts.Count == 0)
                {
                    m_noAlerts = true;
                    Alerts.Add(new NoAlert(EnumAlert.NoAlerts));
                }

                // Accepted records are only shown; they get no location entry and do not change
                // the counts.
                using (BELBEFENCryptReader reader = new BELBEFENCryptReader(new FileStream(acceptedDataFileStr, FileMode.OpenOrCreate)))
                {
                    long readPosition;
                    while ((alertString = reader.ReadLine(out readPosition)) != null)
                    {
                        Alert alert = Alert.InstanceFromDataString(alertString);
                        if (alert != null)
                            Accepted.Add(alert);
                        else
                            badDataPositions.Add(readPosition);
                    }
                }
                InvalidateDataPackets(badDataPositions, acceptedDataFileStr);
                badDataPositions.Clear();
                if (Accepted.Count == 0)
                {
                    m_noAccepted = true;
                    NotifyPropertyChanged("CanSaveAlerts");
                    Accepted.Add(new NoAlert(EnumAlert.NoAcceptedAlerts));
                }
            }
            catch { }
        }

        /// <summary>
        /// Zeroes the byte four past each given record start. Seeks are relative to the current
        /// position, which sits one past the last byte written. With positions 10 and 50 the writes
        /// land at 14 and 54. The list is ascending because it is built while reading forward.
        /// </summary>
        private void InvalidateDataPackets(List<long> badDataPositions, String filename)
        {
            long offset;
            using (BinaryWriter writer = new BinaryWriter(new FileStream(filename, FileMode.Open)))
            {
                foreach (long badDataPosition in badDataPositions)
                {
                    offset = badDataPosition - writer.BaseStream.Position;
                    writer.BaseStream.Seek(offset + 4, SeekOrigin.Current);
                    writer.BaseStream.WriteByte(0);
                }
            }
        }

        public void Accept(Alert alert)
        {
            // Finds the location entry for this alert; an alert missing from m_Locations, such as
            // the placeholder, is ignored.
            for (int i = 0; i < m_Locations.Count; i++)
            {
                if (m_Locations[i].alert == alert)
                {
                    bool alertAccepted = false;
                    alert.Accept();
                    try
                    {
                        // Writes the accepted copy first, then marks the original record by
                        // zeroing the byte at its offset plus four, the same byte
                        // InvalidateDataPackets clears.
                        using (BELBEFENCryptWriter writer = new BELBEFENCryptWriter(new FileStream(acceptedDataFileStr, FileMode.Append)))
                            writer.WriteLine(alert.DataString());
                        using (FileStream stream = new FileStream(dataFile, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            stream.Seek(m_Locations[i].loc + 4, SeekOrigin.Begin);
                            stream.WriteByte(0);
                        }
                        alertAccepted = true;
                    }
                    catch {}
                    // Lists and counts change only when both file steps succeeded.
                    if (alertAccepted)
                    {
                        m_Locations.RemoveAt(i);
                        Alerts.Remove(alert);
                        if (m_noAccepted)
                        {
                            m_noAccepted = false;
                            NotifyPropertyChanged("CanSaveAlerts");
                            Accepted.Clear();
                        }
                        Accepted.Add(alert);
                        UpdateWarningCount(Alert.AlertsDictionary[alert.Type].Warning, false);
                    }
                }
            }
            // Once the last tracked alert is accepted, the placeholder returns and dataFile is
            // truncated so marked records do not pile up. If the file is missing, Truncate throws
            // and the error is ignored.
            if (!m_noAlerts && m_Locations.Count == 0)
            {
                m_noAlerts = true;
                Alerts.Add(new NoAlert(EnumAlert.NoAlerts));
                try
                {
                    using (FileStream stream = new FileStream(dataFile, FileMode.Truncate, FileAccess.Write)) {}
                }
                catch {}
            }
        }

        public void Accept(List<Alert> list)
        {
            foreach (Alert alert in list)
                Accept(alert);
        }

        /// <summary>
        /// Empties the accepted list and its file, then restores the placeholder. A failed truncate
        /// is ignored and the in-memory reset still happens.
        /// </summary>
        public void ClearAlertData()
        {
            Accepted.Clear();
            try
            {
                FileStream stream = new FileStream(acceptedDataFileStr, FileMode.Truncate, FileAccess.Write);
                stream.Dispose();
            }
            catch { }
            m_noAccepted = true;
            NotifyPropertyChanged("CanSaveAlerts");
            Accepted.Add(new NoAlert(EnumAlert.NoAcceptedAlerts));
        }

        /// <summary>
        /// Holds an alert reference and the offset of its record's first byte in dataFile.
        /// </summary>
        private struct alertFileLocation_t
        {
            public Alert alert;
            public long loc;
            public alertFileLocation_t(Alert alert, long loc)
            {
                this.alert = alert;
                this.loc = loc;
            }
        }

        public delegate void UpdateSystemTrayDelegate(AlertWarning w);
    }
}
