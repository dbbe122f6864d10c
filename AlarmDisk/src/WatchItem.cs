/*
 * Watches one directory for files and folders being created, deleted or renamed, and reports its
 * state to bound UI through StatusColor. The constructor builds a FileSystemWatcher unless the
 * status is NoExist, and wires Created and Deleted to fChange and Renamed to rChange. Assigning
 * Status then checks the directory on disk and turns event raising on or off. Dispose stops and
 * releases the watcher, and the finalizer calls it as a fallback.
 */
using AlarmDiskShared;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;

namespace AlarmDisk
{
    public class WatchItem : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private bool isDisposed = false;
        private WatchItemStatus status;
        private string path;
        private bool includeSubdirectories = true;
        /// <summary>
        /// Stays null when the item was built with NoExist, and nothing later assigns it, so such
        /// an item never starts watching even if the directory appears.
        /// </summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Constudtor elementu
        /// </summary>
        /// <param name="path">Sciezka drzewa</param>
        /// <param name="includeSubs">Uwzglêdniaæ podkatlogi</param>
        /// <param name="status">Status</param>
        /// <param name="fChange">Zdarzenie związane ze zmianami w plikach</param>
        /// <param name="rChange">Zdarzenie związane ze zmiana nazwy plików</param>
        public WatchItem(string path, bool includeSubs, WatchItemStatus status, FileSystemEventHandler fChange, RenamedEventHandler rChange)
        {
            this.path = path;
            this.includeSubdirectories = includeSubs;

            if (status != WatchItemStatus.NoExist)
            {
                watcher = new FileSystemWatcher(this.path);
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                watcher.IncludeSubdirectories = includeSubdirectories;
                // 12288 bytes, larger than the 8192-byte default, so bursts of changes are less
                // likely to overflow the buffer.
                watcher.InternalBufferSize = 12288;
                watcher.Created += fChange;
                watcher.Deleted += fChange;
                watcher.Renamed += rChange;
            }

            // Assigned after the watcher exists because the setter only enables events on a
            // non-null watcher; it also re-checks that the directory exists.
            this.Status = status;
        }        

        /// <summary>
        /// Informacje o właściwości która uległa zmianie
        /// </summary>
        /// <param name="info">Właściwość, której wartość uległa zmianie</param>
        public void OnPropertyChanged(string info)
        {             
            // Copying to a local means a handler removed between the null check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }

        ~WatchItem()
        {
            Dispose();            
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }                
            }

            // Set outside the check, so repeated calls, including the one from the finalizer, do
            // nothing more.
            isDisposed = true;
            GC.SuppressFinalize(this);
        }        

        public string Path
        {
            get
            {
                return this.path;
            }
        }

        public bool IncludeSubdirectories
        {
            get
            {
                return this.includeSubdirectories;
            }
            set
            {
                if (this.includeSubdirectories != value)
                {
                    // The alert fires only on a true-to-false change; the watcher is updated in
                    // every case.
                    if (value == false)
                        MainWindow.m_alertWatch.CreateAlert(EnumAlert.REMOVE_CHILD, this.Path);
                }
                this.includeSubdirectories = value;
                
                if (watcher != null)
                    watcher.IncludeSubdirectories = this.includeSubdirectories;
            }
        }

        public WatchItemStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                // The disk check overrides the requested value; for example, setting IsParent on a
                // deleted path stores NoExist.
                if (!Directory.Exists(Path))
                    status = WatchItemStatus.NoExist;
                else
                    status = value;

                if (watcher != null)
                {
                    // IsChild and NoExist stop events and IsParent starts them; any other value
                    // leaves EnableRaisingEvents as it was.
                    if (status == WatchItemStatus.IsChild || status == WatchItemStatus.NoExist)
                    {
                        watcher.EnableRaisingEvents = false;
                    }
                    else if (status == WatchItemStatus.IsParent)
                    {
                        // Enabling throws if the directory vanished after the existence check, so
                        // the status falls back to NoExist.
                        try { watcher.EnableRaisingEvents = true; }
                        catch { status = WatchItemStatus.NoExist; }
                    }
                }

                // Only StatusColor is announced, so bound brushes refresh after every assignment.
                OnPropertyChanged("StatusColor");
            }
        }

        public SolidColorBrush StatusColor
        {
            get
            {
                // A new brush is returned on each read: red for NoExist, green for IsParent, and
                // black for everything else, including IsChild.
                if (status == WatchItemStatus.NoExist)
                    return new SolidColorBrush(Brushes.Red.Color);
                else if (status == WatchItemStatus.IsParent)
                    return new SolidColorBrush(Brushes.Green.Color);

                return new SolidColorBrush(Brushes.Black.Color);
            }
        }

        /// <summary>
        /// Null for items created with NoExist.
        /// </summary>
        public FileSystemWatcher Watcher
        {
            get
            {
                return this.watcher;
            }
        }
        public override string ToString()
        {
            return this.Path;
        }
    }
}
