/*
 * Keeps the set of watched folders and today's file-event counts for a bound view. Each added
 * folder becomes a WatchItem that gets the shared change and rename handlers from the constructor.
 * Its status is NoExist when the folder is missing, IsChild when a recursive entry above it
 * already covers it, and IsParent otherwise. Remove and UpdateChildren set these statuses again
 * after the set changes. Separately, the class listens to the file-change collection and counts
 * today's created, renamed and deleted items. It raises PropertyChanged so bound counts, texts and
 * the save flag refresh.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace AlarmDisk
{
    public class FileSysWatch : IListViewSort, INotifyPropertyChanged
    {
        public ObservableCollection<WatchItem> WatchList { get; private set; }

        /// <summary>
        /// This has no backing field, so every path that changes WatchList must raise this name
        /// itself, as AddWatchPath and Remove do.
        /// </summary>
        public System.Windows.Visibility IsEmptyVisible
        {
            get
            {
                if (WatchList.Count == 0)
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Collapsed;
            }
        }

        int m_fsysChangesTabIdx;
        public int FSysChangesTabIdx
        {
            get
            {
                return m_fsysChangesTabIdx;
            }
            set
            {
                m_fsysChangesTabIdx = value;
                // CanSaveFSysChanges is computed from this value, so its binding is refreshed
                // here.
                NotifyPropertyChanged("CanSaveFSysChanges");
            }
        }

        bool m_fsysChangesLiveEmpty;
        public bool FSysChangesLiveEmpty
        {
            get
            {
                return m_fsysChangesLiveEmpty;
            }
            set
            {
                m_fsysChangesLiveEmpty = value;
                NotifyPropertyChanged("CanSaveFSysChanges");
            }
        }

        public bool CanSaveFSysChanges
        {
            get
            {
                // True only on tab index 0 while the live list has entries. For example, tab 1
                // with items gives false.
                if(!FSysChangesLiveEmpty && FSysChangesTabIdx == 0)
                    return true;

                return false;
            }
        }

        public AnimateLoadingBar LoadingAnimation { get; set; }

        /// <summary>
        /// Maps column header text to the item property used for sorting. Date and Time both sort
        /// by TimeStamp.
        /// </summary>
        public Dictionary<string, string> SortProperties { get; set; }
        public List<SortAdorner> SortedHeaders { get; set; }

        ObservableCollection<FileSysChange_t> m_fileChangesList = new ObservableCollection<FileSysChange_t>();
        FileSysFilter_t m_filter = new FileSysFilter_t();

        System.IO.FileSystemEventHandler fChangeDel = null;
        System.IO.RenamedEventHandler renameDel = null;

        public string dataPath = AlarmDiskShared.ADDefines.COMMON_APPDATA + "\\swfsc.dat";

        /// <summary>
        /// WatchList and the handlers must be set before the loop, because each WatchItem receives
        /// the handlers. Initial paths go straight to AddWatchPath, so the administrator check in
        /// Add does not apply to them.
        /// </summary>
        public FileSysWatch(System.IO.FileSystemEventHandler fHandle, System.IO.RenamedEventHandler rHandler, List<AlarmDiskShared.FileSysWatchPacket> initPacket)
        {
            WatchList = new ObservableCollection<WatchItem>();

            fChangeDel = fHandle;
            renameDel = rHandler;

            SortProperties = new Dictionary<string, string>()
            {
                {"Type", "Type" },{"Date", "TimeStamp" },
                {"Time", "TimeStamp" },{"File Path", "FileDisplayString" }
            };
            SortedHeaders = new List<SortAdorner>();

            // Subscribes to the initial, empty collection. The FSysChangeList setter subscribes to
            // any collection assigned later.
            FSysChangeList.CollectionChanged += FSysChangeList_CollectionChanged;

            foreach (AlarmDiskShared.FileSysWatchPacket reg in initPacket)
            {
                AddWatchPath(reg.path, reg.subdirectories);
            }
        }

        /// <summary>
        /// Assigning a new collection subscribes to it and then recounts its items on the
        /// assigning thread, the one that also raises its changes, so that no change arrives
        /// during the recount. The counters are increased, not reset, so counts from earlier
        /// items stay in the totals.
        /// </summary>
        public ObservableCollection<FileSysChange_t> FSysChangeList
        {
            get
            {
                return m_fileChangesList;
            }
            set
            {
                m_fileChangesList = value;
                FSysChangeList.CollectionChanged += FSysChangeList_CollectionChanged;

                // Today's date is taken once, so every item in the recount is compared against the
                // same day.
                var compareDay = DateTime.Now.Date;
                foreach (var item in m_fileChangesList)
                {
                    if (item.DateOnly == compareDay)
                    {
                        if (item.Type == WatcherChangeTypes.Renamed)
                            m_renamedCnt++;

                        else if (item.Type == WatcherChangeTypes.Created)
                            m_createdCnt++;

                        else if (item.Type == WatcherChangeTypes.Deleted)
                            m_deletedCnt++;
                    }
                }

                NotifyPropertyChanged("TodaysRenamedCount");
                NotifyPropertyChanged("TodaysDeletedCount");
                NotifyPropertyChanged("TodaysCreatedCount");
                NotifyPropertyChanged("EventsTodayString");
            }
        }

        public FileSysFilter_t Filter
        {
            get
            {
                return m_filter;
            }
            set
            {
                m_filter = value;
            }
        }

        /// <summary>
        /// Each counter changes only for items whose DateOnly equals the current date when the item
        /// is added or removed. Items from other days never affect them.
        /// </summary>
        int m_createdCnt, m_renamedCnt, m_deletedCnt;
        public string EventsTodayString
        {
            get
            {
                // For example, 2 created, 1 deleted and 0 renamed gives "Detected 3 New Events
                // Today".
                return "Detected " + (m_createdCnt + m_deletedCnt + m_renamedCnt) + " New Events Today";
            }
        }

        public int TodaysCreatedCount
        {
            get
            {
                return m_createdCnt;
            }
        }

        public int TodaysRenamedCount
        {
            get
            {
                return m_renamedCnt;
            }
        }

        public int TodaysDeletedCount
        {
            get
            {
                return m_deletedCnt;
            }
        }

        void FSysChangeList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var compareDay = DateTime.Now.Date;
            // NewItems is checked first, so a Replace, which carries both new and old items, is
            // handled only here by counting its new items. Items of other types, such as Changed,
            // are not counted but still raise EventsTodayString.
            if (e.NewItems != null)
            {
                if ((e.Action == NotifyCollectionChangedAction.Add) || e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
                {
                    foreach (FileSysChange_t item in e.NewItems)
                    {
                        if (item.DateOnly == compareDay)
                        {
                            if (item.Type == WatcherChangeTypes.Renamed)
                            {
                                m_renamedCnt++;
                                NotifyPropertyChanged("TodaysRenamedCount");
                            }
                            else if (item.Type == WatcherChangeTypes.Created)
                            {
                                m_createdCnt++;
                                NotifyPropertyChanged("TodaysCreatedCount");
                            }
                            else if (item.Type == WatcherChangeTypes.Deleted)
                            {
                                m_deletedCnt++;
                                NotifyPropertyChanged("TodaysDeletedCount");
                            }

                            NotifyPropertyChanged("EventsTodayString");
                        }
                    }
                }
            }
            else if (e.OldItems != null)
            {
                // A counter never drops below zero. For example, removing a Deleted item while
                // m_deletedCnt is 0 leaves it at 0.
                if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset || e.Action == NotifyCollectionChangedAction.Replace)
                {
                    foreach (FileSysChange_t item in e.OldItems)
                    {
                        if (item.DateOnly == compareDay)
                        {
                            if (item.Type == WatcherChangeTypes.Renamed)
                            {
                                if (m_renamedCnt > 0)
                                {
                                    m_renamedCnt--;
                                    NotifyPropertyChanged("TodaysRenamedCount");
                                }
                            }
                            else if (item.Type == WatcherChangeTypes.Created)
                            {
                                if (m_createdCnt > 0)
                                {
                                    m_createdCnt--;
                                    NotifyPropertyChanged("TodaysCreatedCount");
                                }
                            }
                            else if (item.Type == WatcherChangeTypes.Deleted)
                            {
                                if (m_deletedCnt > 0)
                                {
                                    m_deletedCnt--;
                                    NotifyPropertyChanged("TodaysDeletedCount");
                                }
                            }

                            NotifyPropertyChanged("EventsTodayString");
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // An ObservableCollection Clear raises Reset with no item lists and both indices
                // at -1. That case zeroes all three counters.
                if (e.OldItems == null && e.NewItems == null && e.NewStartingIndex == -1 && e.OldStartingIndex == -1)
                {
                    m_renamedCnt = 0;
                    m_createdCnt = 0;
                    m_deletedCnt = 0;
                    NotifyPropertyChanged("TodaysRenamedCount");
                    NotifyPropertyChanged("TodaysCreatedCount");
                    NotifyPropertyChanged("TodaysDeletedCount");
                    NotifyPropertyChanged("EventsTodayString");
                }
            }
        }

        private bool IsChildInWatchList(string path)
        {
            // True when some other recursive entry is an ancestor of path. An entry with the
            // identical path string is skipped, and the entry's status is not checked.
            var potentialChild = new DirectoryInfo(path);
            foreach (WatchItem item in WatchList)
            {
                if (item.IncludeSubdirectories && item.Path != path)
                {
                    if (IsChild(potentialChild, new DirectoryInfo(item.Path)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Climbs potentialChild towards the root until its full path (without a trailing
        /// separator) matches parentPath's, then walks both chains up to the root together.
        /// For C:\a\b\c and C:\a\b, C:\a\b\c does not match, so the child moves up to C:\a\b. From
        /// there both chains match and end together, giving true. Equal paths also return true.
        /// </summary>
        private bool IsChild(DirectoryInfo potentialChild, DirectoryInfo parentPath)
        {
            //go up the folder tree to find if we have parent folders to the potentialChild path
            while (true)
            {
                if (parentPath != null && potentialChild != null &&
                    parentPath.FullName.TrimEnd(Path.DirectorySeparatorChar) == potentialChild.FullName.TrimEnd(Path.DirectorySeparatorChar))
                {
                    parentPath = parentPath.Parent;
                    potentialChild = potentialChild.Parent;
                    if (parentPath == null && potentialChild == null)
                        return true;
                    continue;
                }

                // No match at this level, so only the child moves up. For C:\x against C:\a, the
                // child goes to C:\ and then to null, which gives false.
                if (potentialChild != null)
                {
                    potentialChild = potentialChild.Parent;
                    if (potentialChild != null)
                        continue;
                }

                return false;
            }
        }

        /// <summary>
        /// Uses exact, case-sensitive string equality, so C:\Data and C:\data count as different
        /// entries.
        /// </summary>
        public WatchItem Find(string path)
        {
            foreach (WatchItem item in WatchList)
            {
                if (item.Path == path)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false for a null or empty path, or when the same path already exists with the
        /// same subdirectory flag. The same path with a different flag is removed and then added
        /// again with the new flag.
        /// </summary>
        private bool AddWatchPath(string path, bool includeSubs)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            var foundWatchItem = Find(path);
            if (foundWatchItem != null)
            {
                if (foundWatchItem.IncludeSubdirectories != includeSubs)
                    Remove(foundWatchItem);
                else
                    return false;
            }

            // A missing folder is added as NoExist without any ancestor checks.
            if (!Directory.Exists(path))
            {
                WatchList.Add(new WatchItem(path, includeSubs, WatchItemStatus.NoExist, fChangeDel, renameDel));
            }
            else if (!IsChildInWatchList(path))
            {
                //if there's a sub from a parent, we need to add them
                if (includeSubs)
                {
                    // A new recursive entry takes over existing IsParent entries beneath it. For
                    // example, with C:\a\b already IsParent, adding C:\a recursively marks C:\a\b
                    // IsChild before C:\a is added as IsParent. A non-recursive new entry changes
                    // no other entry.
                    foreach (WatchItem item in WatchList)
                    {
                        if (item.Status == WatchItemStatus.IsParent)
                        {
                            if(IsChild(new DirectoryInfo(item.Path), new DirectoryInfo(path)))
                            {
                                item.Status = WatchItemStatus.IsChild;
                            }
                        }
                    }
                }

                WatchList.Add(new WatchItem(path, includeSubs, WatchItemStatus.IsParent, fChangeDel, renameDel));
            }
            else
            {
                // A recursive ancestor entry already covers this path.
                WatchList.Add(new WatchItem(path, includeSubs, WatchItemStatus.IsChild, fChangeDel, renameDel));
            }

            NotifyPropertyChanged("IsEmptyVisible");
            return true;
        }

        /// <summary>
        /// Non-administrators may add only their profile folder and the folders beneath it.
        /// </summary>
        public bool Add(string path, bool includeSubs)
        {
            bool isAdmin = Status.IsAdGroup();
            string userDir = System.Environment.GetEnvironmentVariable("USERPROFILE");

            // The result of Status.IsAdGroup decides the case. A non-administrator passes only
            // when USERPROFILE is set and IsChild places the path at or beneath it. Without
            // USERPROFILE, such a user can add nothing.
            if (isAdmin || (!isAdmin && userDir != null && IsChild(new DirectoryInfo(path), new DirectoryInfo(userDir))))
                return AddWatchPath(path, includeSubs);

            System.Windows.MessageBox.Show("Can only add this path from an Administrator Account.");
            return false;
        }

        public bool Remove(string path)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(path))
            {
                foreach (WatchItem item in WatchList)
                {
                    if (item.Path == path)
                    {
                        // The break right after Remove is required, because continuing a foreach
                        // over a changed ObservableCollection throws.
                        WatchList.Remove(item);
                        item.Dispose();
                        ret = true;
                        break;
                    }
                }

                if (ret == true)
                {
                    //we should check and make sure that there's not an orphaned child folder now
                    StartupOrphans();
                }
            }

            // Raised even when nothing was removed.
            NotifyPropertyChanged("IsEmptyVisible");
            return ret;
        }

        /// <summary>
        /// Used by AddWatchPath when a path's flag changes. The item leaves the list before
        /// StartupOrphans runs, so it no longer counts as an ancestor. It is disposed only
        /// afterwards.
        /// </summary>
        private bool Remove(WatchItem item)
        {
            var retVal = WatchList.Remove(item);
            //we should check and make sure that there's not an orphaned child folder now
            StartupOrphans();
            item.Dispose();

            NotifyPropertyChanged("IsEmptyVisible");
            return retVal;
        }

        /// <summary>
        /// Marks an entry IsParent when no other recursive entry is its ancestor anymore. Entries
        /// already marked IsParent, and missing folders (NoExist), are left as they are.
        /// </summary>
        private void StartupOrphans()
        {
            foreach (WatchItem wItem in WatchList)
            {
                if (wItem.Status == WatchItemStatus.IsChild)
                {
                    if (!IsChildInWatchList(wItem.Path))
                        wItem.Status = WatchItemStatus.IsParent;
                }
            }
        }

        /// <summary>
        /// Acts only when parent is IsParent. Every other entry beneath the parent's path becomes
        /// IsParent when recursion is switched off and IsChild when it is switched on, whatever its
        /// current status, including NoExist. The parent's own status is not changed. For example,
        /// turning C:\a non-recursive makes C:\a\b IsParent.
        /// </summary>
        public void UpdateChildren(WatchItem parent, bool includeSubdirectories)
        {
            if (parent.Status == WatchItemStatus.IsParent)
            {
                foreach (WatchItem item in WatchList)
                {
                    if(item.Path != parent.Path)
                    {
                        if (IsChild(new DirectoryInfo(item.Path), new DirectoryInfo(parent.Path)))
                        {
                            if (!includeSubdirectories)
                            {
                                item.Status = WatchItemStatus.IsParent;
                            }
                            else
                            {
                                item.Status = WatchItemStatus.IsChild;
                            }
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so callers can raise names such as FSysChangesTabIdx changes. Nothing happens
        /// when there are no subscribers.
        /// </summary>
        public void NotifyPropertyChanged(String item)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(item));
        }
    }
}
