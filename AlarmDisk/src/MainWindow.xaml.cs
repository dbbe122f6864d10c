/*
 * Builds every watcher the tabs show, binds each tab to one of them and handles the buttons. The
 * file system watcher raises its change events on other threads, so they are queued through the
 * Dispatcher into FSysChangeList. At construction a background thread reads the changes kept from
 * earlier runs and puts them in front of the list; on close the list is written back, but only if
 * that load has finished. Any change to the watched folders rebuilds the service's path list and
 * sends it on. The file change and process lists are sorted by clicking a column header, through
 * IListViewSort and SortAdorner. The tray icon follows the alert level that AlertWatch reports
 * through UpdateSystemTray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using AlarmDiskShared;

namespace AlarmDisk
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, and assigned again each time a MainWindow is constructed.
        /// </summary>
        public static AlertWatch m_alertWatch;

        private System.Windows.Forms.NotifyIcon m_trayIcon;
        private ServiceWatch m_serviceWatch;
        private FileSysWatch m_fileSysWatch;
        private ProcessWatch m_processWatch;
        private Status m_status;
        private USBScan m_usbScan;
        private QuitterPipe m_quitter;
        /// <summary>
        /// Set to true on the UI thread once the kept changes have been merged in; Window_Closed
        /// checks it before writing the file.
        /// </summary>
        private bool m_fsysLoaded;

        public MainWindow()
        {
            InitializeComponent();

            // Starts with the same icon that UpdateSystemTray uses when there is no Minor,
            // Moderate or Severe warning.
            m_trayIcon = new System.Windows.Forms.NotifyIcon();
            m_trayIcon.Icon = System.Drawing.SystemIcons.Application;
            m_trayIcon.Text = "AlarmDisk";
            m_trayIcon.Visible = true;

            // ServiceWatch hands the service's alerts to m_alertWatch, so that comes first.
            m_alertWatch = new AlertWatch(UpdateSystemTray);
            m_serviceWatch = new ServiceWatch();
            // Takes its starting folders from m_serviceWatch, so ServiceWatch must be built first.
            m_fileSysWatch = new FileSysWatch(FileSysChanged, FileSysRenamed, m_serviceWatch.FileSysWatchPaths);
            // Must be set before LoadFSysChanges runs, because that method calls Animate and Stop
            // on it.
            m_fileSysWatch.LoadingAnimation = new AnimateLoadingBar(loadingBar);
            m_processWatch = new ProcessWatch();
            m_status = new Status();
            m_usbScan = new USBScan();
            m_quitter = new QuitterPipe(ExitApp, Dispatcher);

            alertsTab.DataContext = m_alertWatch;
            // Accepted alerts are shown grouped by their Description.
            ICollectionView accepted = CollectionViewSource.GetDefaultView(m_alertWatch.Accepted);
            accepted.GroupDescriptions.Add(new PropertyGroupDescription("Description"));
            acceptedListBox.ItemsSource = accepted;

            drivesTab.DataContext = m_serviceWatch;

            fileSysTab.DataContext = m_fileSysWatch;
            // Lists every Range value and selects the first, so fsFilterBtn_Click's cast of
            // SelectedItem has a value from the start.
            fsRangeBox.ItemsSource = Enum.GetValues(typeof(AlarmDiskShared.Range));
            fsRangeBox.SelectedIndex = 0;

            processTab.DataContext = m_processWatch;
            // The list view shows the view of this resource, which sits over the process list.
            CollectionViewSource differences = (CollectionViewSource)Resources["DifferenceProcessCVS"];
            differences.Source = m_processWatch.Processes;
            differencesProcessListView.ItemsSource = differences.View;

            usbTab.DataContext = m_usbScan;

            statusTab.DataContext = m_status;
            osNameText.Text = Status.OSName;
            installDateText.Text = Status.InstallDate;
            startTimesList.ItemsSource = m_serviceWatch.StartStopTimes.StartTimes;
            stopTimesList.ItemsSource = m_serviceWatch.StartStopTimes.StopTimes;
            // Window_Closed later calls DisposeWatcher on this Status.
            m_status.StartUpdates();

            // Runs after the bindings are set up, so changes seen during the load already go into
            // the list and end up after the kept ones.
            LoadFSysChanges();
            m_processWatch.Init(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The change list is written back only once it was loaded, so an early close keeps the
            // file as it was.
            if (m_fsysLoaded)
            {
                // A failed write is ignored and the file is left as far as it got.
                try
                {
                    // The change list is copied into a plain List<FileSysChange_t>, the exact type
                    // LoadFSysChanges reads back with "as"; any other type would load as null.
                    // FileMode.Create replaces the old file.
                    using (FileStream stream = new FileStream(m_fileSysWatch.dataPath, FileMode.Create))
                        new BinaryFormatter().Serialize(stream, new List<FileSysChange_t>(m_fileSysWatch.FSysChangeList));
                }
                catch { }
            }
            m_status.DisposeWatcher();
            m_trayIcon.Dispose();
        }

        private void ExitApp()
        {
            // The service's StopUI reaches this through the quitters pipe; QuitterPipe was given
            // this method and the window's Dispatcher.
            Application.Current.Shutdown(ADDefines.SHUTDOWN_EXIT_CODE);
        }

        private void aboutBtn_Click(object sender, RoutedEventArgs e)
        {
            new About().Show();
        }

        /// <summary>
        /// Writes one line per item to a new text file in the given log folder.
        /// </summary>
        private void SaveList(string folder, string name, IEnumerable<string> lines)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The folder and the name are joined directly, so the folder must end with a
                // separator; a result looks like "File Changes yyyy-MM-dd HH-mm-ss.txt". The time
                // uses hyphens because colons are not allowed in Windows file names, and a second
                // save within the same second overwrites the first file.
                string file = folder + name + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt";
                File.WriteAllLines(file, lines);
                MessageBox.Show("Saved to " + file, "AlarmDisk");
            }
            catch (Exception ex)
            {
                // A failure is reported to the user and never thrown.
                MessageBox.Show("The list could not be saved: " + ex.Message, "AlarmDisk");
            }
        }

        /// <summary>
        /// Sorts a list by the clicked column through its IListViewSort. A second click on the same
        /// column reverses the order; a SortAdorner marks the sorted column.
        /// </summary>
        private void sortHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            ListView list = (ListView)sender;
            // Only the file change list sorts through m_fileSysWatch; every other list that uses
            // this handler sorts through m_processWatch.
            IListViewSort sort = list == fsChangeListView ? (IListViewSort)m_fileSysWatch : m_processWatch;
            string property;
            // Clicks on a header that has no column, or whose text is not a key in SortProperties,
            // are ignored.
            if (header == null || header.Column == null || !sort.SortProperties.TryGetValue(header.Column.Header as string, out property))
                return;

            // The order is descending only when the clicked header was last sorted ascending. For
            // example, Name gives ascending, a second click on Name gives descending, a third
            // gives ascending again, and switching to another column starts it at ascending.
            ListSortDirection direction = ListSortDirection.Ascending;
            foreach (SortAdorner old in sort.SortedHeaders)
            {
                if (old.AdornedElement == header && old.Direction == ListSortDirection.Ascending)
                    direction = ListSortDirection.Descending;
                AdornerLayer.GetAdornerLayer(old.AdornedElement).Remove(old);
            }
            // Every old marker is removed, so at most one column shows an adorner.
            sort.SortedHeaders.Clear();

            SortAdorner adorner = new SortAdorner(header, direction);
            AdornerLayer.GetAdornerLayer(header).Add(adorner);
            sort.SortedHeaders.Add(adorner);
            // Clearing first leaves exactly one sort key, the clicked column.
            list.Items.SortDescriptions.Clear();
            list.Items.SortDescriptions.Add(new SortDescription(property, direction));
        }

        #region Alerts

        private void UpdateSystemTray(AlertWarning w)
        {
            if (w == AlertWarning.Severe)
                m_trayIcon.Icon = System.Drawing.SystemIcons.Error;
            else if (w == AlertWarning.Moderate)
                m_trayIcon.Icon = System.Drawing.SystemIcons.Warning;
            else if (w == AlertWarning.Minor)
                m_trayIcon.Icon = System.Drawing.SystemIcons.Information;
            else
                m_trayIcon.Icon = System.Drawing.SystemIcons.Application;
        }

        private void acceptAlertBtn_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selected items into a list before they are passed to Accept.
            m_alertWatch.Accept(alertsListBox.SelectedItems.Cast<Alert>().ToList());
        }

        private void saveAlertsBtn_Click(object sender, RoutedEventArgs e)
        {
            // One tab-separated line per accepted alert: time, accepted date, description and
            // message.
            SaveList(ADDefines.ALERT_LOG_FOLDER, "Accepted Alerts", m_alertWatch.Accepted.Select(a =>
                a.TimeStamp + "\t" + a.AcceptedDate + "\t" + a.Description + "\t" + a.Message));
        }

        private void clearAlertsBtn_Click(object sender, RoutedEventArgs e)
        {
            m_alertWatch.ClearAlertData();
        }

        #endregion

        #region Drives

        /// <summary>
        /// The Ignore button that DeviceIgnoredConverter puts in a disconnected drive's row.
        /// </summary>
        public void ignoreDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Inside a drive row the button's DataContext is that row's SMARTLogEntry; any other
            // context is ignored.
            SMARTLogEntry entry = ((FrameworkElement)sender).DataContext as SMARTLogEntry;
            if (entry != null)
                m_serviceWatch.IgnorePreviouslyLoggedDevice(entry.DeviceID);
        }

        #endregion

        #region File changes

        private void FileSysChanged(object sender, FileSystemEventArgs e)
        {
            AddFSysChange(new FileSysChange_t(e.ChangeType, e.FullPath));
        }

        private void FileSysRenamed(object sender, RenamedEventArgs e)
        {
            // A rename shows as "old path -> new path" in a single entry.
            AddFSysChange(new FileSysChange_t(e.ChangeType, e.OldFullPath + " -> " + e.FullPath));
        }

        /// <summary>
        /// The watchers raise their events on other threads; the bound list changes on this one.
        /// </summary>
        private void AddFSysChange(FileSysChange_t change)
        {
            // BeginInvoke queues the update and returns at once, so the watcher's thread never
            // waits for the UI.
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                m_fileSysWatch.FSysChangeList.Add(change);
                m_fileSysWatch.FSysChangesLiveEmpty = false;
            }));
        }

        /// <summary>
        /// Reads the changes kept from earlier runs behind the loading bar and puts them before the
        /// ones seen meanwhile.
        /// </summary>
        private void LoadFSysChanges()
        {
            m_fileSysWatch.LoadingAnimation.Animate();
            // A missing file, an unreadable file or data of another type leaves kept null, and
            // nothing is inserted.
            Thread loader = new Thread(() =>
            {
                List<FileSysChange_t> kept = null;
                try
                {
                    using (FileStream stream = new FileStream(m_fileSysWatch.dataPath, FileMode.Open))
                        kept = new BinaryFormatter().Deserialize(stream) as List<FileSysChange_t>;
                }
                catch { }
                // Invoke waits until the merge is done, so the loading bar is stopped only
                // afterwards.
                Dispatcher.Invoke(new ThreadStart(() =>
                {
                    // Inserting at index i puts the kept items in their saved order ahead of the
                    // live ones: kept A, B with live C gives A, B, C.
                    if (kept != null)
                        for (int i = 0; i < kept.Count; i++)
                            m_fileSysWatch.FSysChangeList.Insert(i, kept[i]);
                    // True only when there were neither kept nor live changes.
                    m_fileSysWatch.FSysChangesLiveEmpty = m_fileSysWatch.FSysChangeList.Count == 0;
                    m_fsysLoaded = true;
                }));
                m_fileSysWatch.LoadingAnimation.Stop();
            });
            // A background thread does not keep the process alive if the window closes during the
            // load.
            loader.IsBackground = true;
            loader.Start();
        }

        /// <summary>
        /// Sends the watched folders to the service, which keeps them for the next start.
        /// </summary>
        private void WriteWatchPaths()
        {
            // The whole list is rebuilt from WatchList each time, not patched, so any change to it
            // sends the complete set.
            m_serviceWatch.FileSysWatchPaths.Clear();
            foreach (WatchItem item in m_fileSysWatch.WatchList)
                m_serviceWatch.FileSysWatchPaths.Add(new FileSysWatchPacket(item.Path, item.IncludeSubdirectories));
            m_serviceWatch.WriteFsysWatchPaths();
        }

        private void addFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Nothing is sent unless the dialog returns OK and Add reports success.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && m_fileSysWatch.Add(dialog.SelectedPath, addSubsBox.IsChecked == true))
                    WriteWatchPaths();
            }
        }

        private void removeFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            WatchItem item = watchListBox.SelectedItem as WatchItem;
            // As with adding, the paths are sent only when Remove reports success.
            if (item != null && m_fileSysWatch.Remove(item.Path))
                WriteWatchPaths();
        }

        private void includeSubsBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox box = (CheckBox)sender;
            WatchItem item = (WatchItem)box.DataContext;
            // The flag is set before UpdateChildren and WriteWatchPaths, so the packets that are
            // sent carry the new value.
            item.IncludeSubdirectories = box.IsChecked == true;
            m_fileSysWatch.UpdateChildren(item, item.IncludeSubdirectories);
            WriteWatchPaths();
        }

        private void fsFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            // Any date the user left empty becomes today.
            m_fileSysWatch.Filter = new FileSysFilter_t
            {
                searchTerm = fsSearchBox.Text,
                created = fsCreatedBox.IsChecked == true,
                deleted = fsDeletedBox.IsChecked == true,
                renamed = fsRenamedBox.IsChecked == true,
                filterRange = (AlarmDiskShared.Range)fsRangeBox.SelectedItem,
                compareDate = fsCompareDate.SelectedDate ?? DateTime.Today,
                startDate = fsStartDate.SelectedDate ?? DateTime.Today,
                endDate = fsEndDate.SelectedDate ?? DateTime.Today
            };
            // Assigning Filter makes the view apply FSysFilter to every item again.
            CollectionViewSource.GetDefaultView(m_fileSysWatch.FSysChangeList).Filter = FSysFilter;
        }

        private bool FSysFilter(object item)
        {
            FileSysChange_t change = (FileSysChange_t)item;
            FileSysFilter_t filter = m_fileSysWatch.Filter;

            // A case-insensitive substring match; an empty search term lets every item through.
            if (!string.IsNullOrEmpty(filter.searchTerm) && change.FileDisplayString.IndexOf(filter.searchTerm, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // Only Created, Deleted and Renamed are tied to check boxes; a Changed entry is never
            // excluded here.
            if ((change.Type == WatcherChangeTypes.Created && !filter.created) || (change.Type == WatcherChangeTypes.Deleted && !filter.deleted)
                || (change.Type == WatcherChangeTypes.Renamed && !filter.renamed))
                return false;

            // Only the date parts are compared. Between includes both ends: with start and end on
            // the same day, only that day matches, and with a start later than the end nothing
            // matches.
            switch (filter.filterRange)
            {
                case AlarmDiskShared.Range.Before:
                    return change.DateOnly < filter.compareDate.Date;
                case AlarmDiskShared.Range.On:
                    return change.DateOnly == filter.compareDate.Date;
                case AlarmDiskShared.Range.After:
                    return change.DateOnly > filter.compareDate.Date;
                case AlarmDiskShared.Range.Between:
                    return change.DateOnly >= filter.startDate.Date && change.DateOnly <= filter.endDate.Date;
                default:
                    return true;
            }
        }

        private void saveFSysBtn_Click(object sender, RoutedEventArgs e)
        {
            // One tab-separated line per change: time, change type and path.
            SaveList(ADDefines.FILE_MONITOR_LOG_FOLDER, "File Changes", m_fileSysWatch.FSysChangeList.Select(c =>
                c.TimeStamp + "\t" + c.Type + "\t" + c.FileDisplayString));
        }

        #endregion

        #region Processes

        private void DifferenceProcessCVS_Filter(object sender, FilterEventArgs e)
        {
            // Processes running outside the baseline, and baseline processes not running.
            e.Accepted = ((ProcessInfo_t)e.Item).PType != ProcessType.ActiveBaseline;
        }

        private void refreshProcessBtn_Click(object sender, RoutedEventArgs e)
        {
            m_processWatch.RequestNewProcessList();
        }

        private void newBaselineBtn_Click(object sender, RoutedEventArgs e)
        {
            m_processWatch.RequestNewBaseline();
        }

        private void differencesProcessListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProcessInformationBox(differencesProcessListView.SelectedItem as ProcessInfo_t, differencesProcessListView);
        }

        public void UpdateProcessInformationBox(ProcessInfo_t process, ListView list)
        {
            if (process == null)
            {
                processInfoBox.Text = String.Empty;
                return;
            }

            // When no parent is found in Processes, the bare parent process ID is shown instead.
            ProcessInfo_t parent = m_processWatch.FindParentProcess(process, m_processWatch.Processes);
            processInfoBox.Text = "Name: " + process.Name
                + "\nProcess ID: " + process.ProcessID
                + "\nParent: " + (parent != null ? parent.Name + " (" + parent.ProcessID + ")" : process.ParentProcessID.ToString())
                + "\nUser: " + process.Domain + "\\" + process.User
                + "\nSession ID: " + process.SessionID
                + "\nHandles: " + process.HandleCount
                + "\nStarted: " + process.CreationDate
                + "\nPath: " + process.ExePath
                + "\nCommand line: " + process.CommandLine;
        }

        #endregion

        #region USB devices

        private void usbPresentBtn_Click(object sender, RoutedEventArgs e)
        {
            m_usbScan.Scan(USBScanType.Present);
        }

        private void usbAllBtn_Click(object sender, RoutedEventArgs e)
        {
            m_usbScan.Scan(USBScanType.All);
        }

        private void usbListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            USBDeviceInfo device = usbListView.SelectedItem as USBDeviceInfo;
            // An empty selection clears the box.
            if (device == null)
                usbInfoBox.Text = String.Empty;
            else
                usbInfoBox.Text = device + "\r\nVendor name: " + m_usbScan.GetVendorName(device) + "\r\nProduct name: " + m_usbScan.GetVendorProduct(device);
        }

        #endregion
    }
}
