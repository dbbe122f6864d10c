/*
 * Keeps one observable list that merges a saved baseline of processes with live process messages
 * arriving over a named pipe, tagging entries as baseline-only, active-only or
 * active-and-baseline. Init stores the main window, starts the pipe server and loads the newest
 * baseline file, or asks the service for one, then requests a fresh process list. Each pipe
 * message goes through ModifyProcessList under a lock, which passes adds and snapshots to
 * AddProcess and matches removals itself. Every change to the list is marshalled onto the main
 * window's dispatcher, and the counters and sync flag are announced through PropertyChanged.
 */
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Threading;
using System.ComponentModel;
using System;
using AlarmDiskShared;
using System.Windows.Data;

namespace AlarmDisk
{

    public class ProcessWatch : INotifyPropertyChanged, AlarmDisk.IListViewSort
    {
        private object modProcessListLock = new object();
        private object pipeLock = new object();

        /// <summary>
        /// Single-instance inbound pipe server; StartServer replaces it entirely after any failure.
        /// </summary>
        private NamedPipeServerStream m_listener;

        /// <summary>
        /// Holds baseline-only, active-only and matched entries together, so its Count minus the
        /// baseline-only count gives RunningProcessCount.
        /// </summary>
        private ObservableCollection<ProcessInfo_t> m_processList = new ObservableCollection<ProcessInfo_t>();
        /// <summary>
        /// The last baseline loaded from disk or received from the service; it seeds the process
        /// list whenever that list is empty.
        /// </summary>
        private List<ProcessInfo_t> m_baselineList = new List<ProcessInfo_t>();
        /// <summary>
        /// Set when the service sends an Initialize message with no list; while true, refresh and
        /// baseline requests only show the restart prompt.
        /// </summary>
        private bool m_noData;
        /// <summary>
        /// True from a refresh request until the Initialize reply arrives, the 10-second timeout
        /// fires or the restart prompt is declined; exposed inverted as ProcessSync.
        /// </summary>
        private bool m_gettingProcessList;
        /// <summary>
        /// Both counters are adjusted by hand as entries change tag, so their getters clamp
        /// negative values to zero.
        /// </summary>
        private int m_baselineOnlyCnt;
        private int m_activeOnlyCnt;

        private MainWindow m_mw;
        public List<SortAdorner> SortedHeaders { get; set; }
        public Dictionary<string, string> SortProperties { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public ObservableCollection<ProcessInfo_t> Processes
        {
            get
            {
                return m_processList;
            }
        }

        public List<ProcessInfo_t> Baseline
        {
            get
            {
                return m_baselineList;
            }
        }

        public int RunningProcessCount
        {
            get
            {
                // Example: 50 entries of which 8 are baseline-only gives 42 running processes.
                return (m_processList.Count - BaselineOnlyCount);
            }
        }

        public int BaselineOnlyCount
        {
            get
            {
                // The clamp writes zero back, so the next increment starts from 0 rather than from
                // a negative value.
                if (m_baselineOnlyCnt < 0)
                    m_baselineOnlyCnt = 0;

                return m_baselineOnlyCnt;
            }
        }

        public int ActiveOnlyCount
        {
            get
            {
                if (m_activeOnlyCnt < 0)
                    m_activeOnlyCnt = 0;

                return m_activeOnlyCnt;
            }
        }

        public bool ProcessSync
        {
            get { return !m_gettingProcessList; }
        }

        public ProcessWatch()
        {
            this.SortedHeaders = new List<SortAdorner>();
            // Maps column header text to the ProcessInfo_t property used for sorting; only PID,
            // Session ID and Parent ID differ from their property names.
            this.SortProperties = new Dictionary<string, string>()
                        {
                            {"Name", "Name"},
                            {"User", "User"},
                            {"PID", "ProcessID"},
                            {"Session ID", "SessionID"},
                            {"Parent ID", "ParentProcessID"}
                        };
        }

        /// <summary>
        /// The server starts before LoadBaseline, so the pipe is already listening when
        /// LoadBaseline ends by sending a request to the service.
        /// </summary>
        public void Init(MainWindow main)
        {
            m_mw = main;

            StartServer();

            LoadBaseline();
        }

        private void StartServer()
        {
            try
            {
                // Disconnect can throw on a stream that is broken or not connected, so its failure
                // is ignored and the stream is disposed regardless.
                if (m_listener != null)
                {
                    try
                    {
                        m_listener.Disconnect();
                    }
                    catch
                    {

                    }

                    m_listener.Dispose();
                    m_listener = null;
                }

                // Inbound only, one instance, byte mode; the Asynchronous option lets
                // BeginWaitForConnection wait without holding a thread.
                m_listener = new NamedPipeServerStream(ADDefines.PROCESS_CATCHER, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                m_listener.BeginWaitForConnection(ConnectionMade, m_listener);
            }
            catch
            {
                // A failure is only logged to the Windows event log; no retry is scheduled here.
                EventLog.WriteEntry("Northwind AlarmDisk",
                    "Error occurred while starting up.");

            }

        }

        /// <summary>
        /// Runs on a thread-pool thread for each client. A message is one object read by
        /// AlarmDiskPipe.Read followed by a 4-byte integer that must equal 1. The pipe is rearmed
        /// before the object is applied, so the next message can arrive while this one is still
        /// being processed, which is why ModifyProcessList locks.
        /// </summary>
        private void ConnectionMade(IAsyncResult result)
        {

            object obj = null;
            try
            {
                m_listener.EndWaitForConnection(result);
                obj = AlarmDiskPipe.Read(m_listener);

                byte[] inBuffer = new byte[4];
                m_listener.Read(inBuffer, 0, 4);
                int success = BitConverter.ToInt32(inBuffer, 0);

                if (success != 1)
                {
                    throw new Exception("Unexpected data.");
                }

                m_listener.Disconnect();
                m_listener.BeginWaitForConnection(ConnectionMade, null);
            }
            catch
            {
                // Any read or protocol error replaces the pipe with a fresh server; an object read
                // before the error is still applied below.
                StartServer();
                EventLog.WriteEntry("Northwind AlarmDisk",
                "Process Watch Connection Error.");
            }

            if (obj != null && obj.GetType() == typeof(ProcessInfoWrapper_t))
            {
                ProcessInfoWrapper_t wrapper = (ProcessInfoWrapper_t)obj;

                // An Initialize with no list is treated as no data: the user is offered a restart
                // and the list is left as it is.
                if (wrapper.Action == ProcessListAction.Initialize && wrapper.Initialize == null)
                {
                    m_noData = true;
                    RestartRequest();
                    return;
                }

                m_noData = false;
                ModifyProcessList(wrapper, 0);
            }
        }

        private delegate void ModifyProcessListDel(ProcessInfoWrapper_t process, int rerun);

        /// <summary>
        /// Applies one pipe message. rerunCount counts removals that found no matching entry. Each
        /// miss schedules another attempt, and attempts stop once the count reaches 100, so there
        /// are at most 99 retries (counts 1 to 99). Exceptions are swallowed so a bad message never
        /// reaches the pipe callback.
        /// </summary>
        private void ModifyProcessList(ProcessInfoWrapper_t arg, int rerunCount)
        {
            try
            {
                lock (modProcessListLock)
                {
                    //make sure that the baselineOnlyCount is set if this has the initial load
                    if (Processes.Count == 0)
                    {
                        // Seeding runs synchronously on the UI thread, where the bound collection
                        // lives, and every seeded entry is counted as baseline-only.
                        m_mw.Dispatcher.Invoke(new ThreadStart(() =>
                        {
                            foreach (ProcessInfo_t process in m_baselineList)
                            {
                                m_processList.Add(process);
                            }
                        }));

                        m_baselineOnlyCnt = m_processList.Count;
                    }

                    if (arg.Action == ProcessListAction.AddItem)
                    {
                        ProcessInfo_t append = arg.Process;
                        // Returning here also skips the count notifications at the end.
                        if (append == null)
                            return;

                        AddProcess(append);
                    }
                    else if (arg.Action == ProcessListAction.RemoveItem)
                    {
                        ProcessInfo_t remove = arg.Process;

                        if (remove == null)
                        {
                            return;
                        }

                        try
                        {
                            ThreadStart baselineRemove = null;
                            ThreadStart activeRemove = null;
                            int remBlIdx = -1;
                            int remActiveIdx = -1;
                            int sameNameActiveIdx = -1;

                            ThreadStart blEquivRem = null;

                            // Only live entries are scanned. A PID match on an active-only or
                            // matched entry is recorded, and later matches overwrite earlier ones.
                            // The first active-only entry with the same name is noted as a
                            // candidate to take over a matched entry.
                            for (var i = 0; i < m_processList.Count; i++)
                            {
                                if (m_processList[i].PType != ProcessType.BaselineOnly)
                                {
                                    if (m_processList[i].ProcessID == remove.ProcessID)
                                    {
                                        if (m_processList[i].PType == ProcessType.ActiveOnly)
                                        {
                                            m_activeOnlyCnt--;
                                            remActiveIdx = i;
                                        }
                                        else if (m_processList[i].PType == ProcessType.ActiveBaseline)
                                        {
                                            remBlIdx = i;
                                        }
                                        else
                                        {
                                            // Any other tag is removed at once on the UI thread
                                            // and the scan stops.
                                            m_mw.Dispatcher.Invoke(new ThreadStart(() =>
                                            {
                                                m_processList.RemoveAt(i);
                                            }));

                                            remBlIdx = -1;
                                            sameNameActiveIdx = -1;
                                            break;
                                        }
                                    }

                                    if (sameNameActiveIdx == -1 && m_processList[i].PType == ProcessType.ActiveOnly &&
                                        remove.Name == m_processList[i].Name)
                                    {
                                        sameNameActiveIdx = i;
                                    }
                                }
                            }


                            // Example: a matched entry at index 3 and a same-named active-only
                            // entry at index 7. Index 7 becomes the matched entry and index 3 is
                            // removed; with no same-named entry, index 3 is demoted to
                            // baseline-only instead.
                            if (remActiveIdx == -1)
                            {
                                if (remBlIdx != -1)
                                {
                                    if (sameNameActiveIdx != -1)
                                    {
                                        m_activeOnlyCnt--;
                                        // The tag changes here, but RemoveAt is deferred until
                                        // after the scan, so the indices found during the scan
                                        // stay valid until then.
                                        m_processList[sameNameActiveIdx].PType = ProcessType.ActiveBaseline;
                                        baselineRemove = new ThreadStart(() =>
                                        {
                                            m_processList.RemoveAt(remBlIdx);
                                        });

                                    }
                                    else
                                    {
                                        m_baselineOnlyCnt++;
                                        m_processList[remBlIdx].PType = ProcessType.BaselineOnly;
                                    }

                                    blEquivRem = new ThreadStart(() =>
                                                     {
                                                        // The differences view is refreshed to reflect the
                                                        // changed tags, then the details box is redrawn for
                                                        // the current selection.
                                                        var view = m_mw.Resources["DifferenceProcessCVS"] as CollectionViewSource;
                                                        view.View.Refresh();
                                                        m_mw.UpdateProcessInformationBox(m_mw.differencesProcessListView.SelectedItem as ProcessInfo_t,
                                                            m_mw.differencesProcessListView);
                                                     });
                                }
                                else
                                {
                                    // Nothing live matched this PID, so the miss is counted and
                                    // the removal is retried later.
                                    rerunCount++;
                                }

                            }
                            else
                            {
                                activeRemove = new ThreadStart(() =>
                                    {
                                        m_processList.RemoveAt(remActiveIdx);
                                    });
                            }

                            // Removals run before the view refresh so the refreshed view and the
                            // selected details see the final list.
                            if (baselineRemove != null)
                            {
                                m_mw.Dispatcher.Invoke(baselineRemove);
                            }

                            if (activeRemove != null)
                            {
                                m_mw.Dispatcher.Invoke(activeRemove);
                            }

                            if (blEquivRem != null)
                            {
                                m_mw.Dispatcher.Invoke(blEquivRem);
                            }
                        }
                        catch
                        {
                        }


                    }
                    else if (arg.Action == ProcessListAction.Initialize)
                    {
                        // ConnectionMade has already turned away a null list. Each snapshot entry
                        // goes through AddProcess, so a snapshot is merged with the baseline the
                        // same way single adds are.
                        foreach (ProcessInfo_t process in arg.Initialize)
                        {
                            AddProcess(process);
                        }

                        // Ends the refresh started by RequestNewProcessList before the ten-second
                        // timeout would.
                        m_gettingProcessList = false;
                        OnPropertyChanged("ProcessSync");
                    }

                    // Raised after every handled message, since any branch may have changed the
                    // counters.
                    OnPropertyChanged("RunningProcessCount");
                    OnPropertyChanged("BaselineOnlyCount");
                    OnPropertyChanged("ActiveOnlyCount");
                }

                if (rerunCount > 0 && rerunCount < 100)
                {
                    // Retried once the UI's pending work has run, on a pool thread: this pipe
                    // thread has no message loop, and on the UI thread the lock could deadlock.
                    m_mw.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(() =>
                        ThreadPool.QueueUserWorkItem(state => ModifyProcessList(arg, rerunCount))));
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Merges one live process into the list and is called under the lock. Live entries are
        /// matched by PID and baseline-only entries by Compare. The first match ends the scan, and
        /// only a process that matches nothing is appended as active-only.
        /// </summary>
        private void AddProcess(ProcessInfo_t process)
        {
            try
            {
                bool wasAdded = false;

                ThreadStart activeBlAdd = null;
                ThreadStart baselineRemove = null;
                ThreadStart process2ActiveOnly = null;

                // Every branch that defers RemoveAt(i) is followed by break, so the captured loop
                // variable still holds the matched index when the delegate runs after the loop.
                for (int i = 0; i < m_processList.Count; i++)
                {
                    if (m_processList[i].PType != ProcessType.BaselineOnly)
                    {
                        if (process.ProcessID == m_processList[i].ProcessID)
                        {
                            // A live active-only entry with the same PID is removed, and the
                            // incoming process is not appended because wasAdded is set below.
                            if (m_processList[i].PType == ProcessType.ActiveOnly)
                            {                               
                                m_activeOnlyCnt--;
                                m_mw.Dispatcher.Invoke(new ThreadStart(() =>
                                {
                                    m_processList.RemoveAt(i);
                                }));

                            } 
                            else if (m_processList[i].PType == ProcessType.ActiveBaseline)
                            {
                                // Looks for another active-only entry that Compare treats as the
                                // same process, so it can take over this matched entry.
                                int blEquiv = -1;
                                for (int j = 0; j < m_processList.Count; j++)
                                {
                                    if (m_processList[j] == m_processList[i])
                                    {
                                        continue;
                                    }


                                    if (m_processList[j].PType == ProcessType.ActiveOnly && m_processList[j].Compare(m_processList[i]))
                                    {
                                        blEquiv = j;
                                        break;
                                    }
                                }

                                // With no substitute, the entry goes back to baseline-only and
                                // counts toward BaselineOnlyCount again.
                                if (blEquiv == -1)
                                {
                                    m_baselineOnlyCnt++;
                                    m_processList[i].PType = ProcessType.BaselineOnly;

                                    activeBlAdd = () =>
                                    {
                                        var view = m_mw.Resources["DifferenceProcessCVS"] as CollectionViewSource;
                                        view.View.Refresh();
                                        m_mw.UpdateProcessInformationBox(m_mw.differencesProcessListView.SelectedItem as ProcessInfo_t,
                                        m_mw.differencesProcessListView);
                                    };


                                }
                                else
                                {
                                    // With a substitute found, it becomes the matched entry and
                                    // this one is removed after the loop, leaving one active-only
                                    // entry fewer.
                                    m_activeOnlyCnt--;
                                    m_processList[blEquiv].PType = ProcessType.ActiveBaseline;
                                    process2ActiveOnly = new ThreadStart(() =>
                                    {
                                        m_processList.RemoveAt(i);
                                    });

                                }
                            } 
                            else
                            {
                                    baselineRemove = new ThreadStart(() =>
                                    {
                                        m_processList.RemoveAt(i);
                                    });
                            }

                            wasAdded = true;
                            break;
                        }
                    }
                    else
                    {
                        // A baseline-only entry that Compare matches is replaced in place by the
                        // incoming process tagged as matched. This moves one entry out of the
                        // baseline-only count without changing the list length.
                        if (process.Compare(m_processList[i]))
                        {
                            process.PType = ProcessType.ActiveBaseline;
                            m_baselineOnlyCnt--;
                            ThreadStart existingBaseline = new ThreadStart(() =>
                            {
                                m_processList[i] = process;
                                var view = m_mw.Resources["DifferenceProcessCVS"] as CollectionViewSource;
                                view.View.Refresh();
                                m_mw.UpdateProcessInformationBox(m_mw.differencesProcessListView.SelectedItem as ProcessInfo_t, m_mw.differencesProcessListView);
                            });
                            m_mw.Dispatcher.Invoke(existingBaseline);

                            wasAdded = true;
                            break;
                        }
                    }
                }

                if (!wasAdded)
                {
                    // Example: a process absent from the baseline and with a new PID is appended
                    // as active-only, raising ActiveOnlyCount by one.
                    process.PType = ProcessType.ActiveOnly;
                    m_activeOnlyCnt++;
                    ThreadStart addProcess = new ThreadStart(() =>
                    {

                        m_processList.Add(process);

                    });

                    m_mw.Dispatcher.Invoke(addProcess);
                }

                if (activeBlAdd != null)
                {
                    m_mw.Dispatcher.Invoke(activeBlAdd);
                }

                if (baselineRemove != null)
                {
                    m_mw.Dispatcher.Invoke(baselineRemove);
                }

                if (process2ActiveOnly != null)
                {
                    m_mw.Dispatcher.Invoke(process2ActiveOnly);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs before the folder is listed, because Directory.GetFiles throws on a missing
        /// directory.
        /// </summary>
        private void BaselineFolderCheck()
        {
            //Make sure the baseline folder exists
            if (!Directory.Exists(ADDefines.BASELINE_FOLDER))
            {
                Directory.CreateDirectory(ADDefines.BASELINE_FOLDER);
            }
        }

        /// <summary>
        /// Clears the list and counters, asks the service to resend all processes, and returns
        /// whether a reply is now awaited. It returns false when the command could not be sent, and
        /// the unchanged flag when there is no data and only the prompt was shown.
        /// </summary>
        public bool RequestNewProcessList()
        {

            if (m_noData)
            {
                RestartRequest();

                return m_gettingProcessList;
            }

            m_gettingProcessList = true;
            OnPropertyChanged("ProcessSync");

            // Emptying the list makes the next applied message reseed it from the baseline in
            // ModifyProcessList.
            m_processList.Clear();
            m_baselineOnlyCnt = 0;
            m_activeOnlyCnt = 0;
            OnPropertyChanged("RunningProcessCount");
            OnPropertyChanged("BaselineOnlyCount");
            OnPropertyChanged("ActiveOnlyCount");

            if (!AlarmDiskPipeClient.NonDataCmd(WndSrvcCmd.REFRESH_PROCESS_LIST))
            {
                m_gettingProcessList = false;
                OnPropertyChanged("ProcessSync");
                return m_gettingProcessList;
            }

            // A separate thread sleeps through the timeout so the caller is not blocked.
            Thread timeout = new Thread(ProcessListTimeout);
            timeout.Start();

            return m_gettingProcessList;

        }

        /// <summary>
        /// Clears the waiting flag after 10000 ms (10 seconds) unless the Initialize reply has
        /// already cleared it.
        /// </summary>
        public void ProcessListTimeout()
        {
            Thread.Sleep(10000);
            if (m_gettingProcessList)
            {
                m_gettingProcessList = false;
                OnPropertyChanged("ProcessSync");
            }
        }


        /// <summary>
        /// Asks the service directly for a fresh baseline. A returned list replaces the current one
        /// and triggers a full refresh so every entry is merged against it again; a null or
        /// non-list reply changes nothing.
        /// </summary>
        public void RequestNewBaseline()
        {
            if (m_noData)
            {
                RestartRequest();
                return;
            }

            object readIn = AlarmDiskPipeClient.Read(WndSrvcCmd.GET_NEW_BASELINE);

            if (readIn != null)
            {
                List<ProcessInfo_t> processes = readIn as List<ProcessInfo_t>;

                if (processes != null)
                {
                    m_baselineList = processes;
                    OnPropertyChanged("Baseline");

                    RequestNewProcessList();
                }
            }
        }

        /// <summary>
        /// Picks the saved baseline with the largest number in its file name and loads it line by
        /// line. It then refreshes the process list, or asks the service for a new baseline when
        /// nothing usable was loaded.
        /// </summary>
        private void LoadBaseline()
        {
            bool blloaded = false;

            BaselineFolderCheck();

            try
            {
                string mostRecent = string.Empty;
                long mostRecentDate = 0;

                string[] baselines = Directory.GetFiles(ADDefines.BASELINE_FOLDER, "*.bl");
                foreach (string file in baselines)
                {
                    try
                    {
                        //extract the baseline time from the file name. Compare it to determine the most recent baseline.
                        int offset = file.LastIndexOf(@"\") + 1;
                        // Example: for a path ending in \12345.bl, the offset points past the last
                        // backslash and the length drops the 3-character extension, leaving 12345.
                        string saveDate = file.Substring(offset, file.Length - 3 - offset);
                        // Names that are not numbers throw here and are skipped by the inner
                        // catch.
                        long saveDateLong = Convert.ToInt64(saveDate);
                        if (saveDateLong > mostRecentDate)
                        {
                            mostRecent = file;
                            mostRecentDate = saveDateLong;
                        }
                    }
                    catch
                    {

                    }

                }
                if (!string.IsNullOrEmpty(mostRecent))
                {
                    List<ProcessInfo_t> processList = new List<ProcessInfo_t>();
                    using (StreamReader sr = new StreamReader(mostRecent))
                    {
                        while (!sr.EndOfStream)
                        {
                            ProcessInfo_t process = new ProcessInfo_t();

                            // Lines that FromDataString rejects are dropped rather than failing
                            // the whole load.
                            if (process.FromDataString(sr.ReadLine()))
                            {
                                processList.Add(process);
                            }
                        }
                    }

                    // An empty or fully rejected file counts as not loaded, so the service is
                    // asked for a baseline instead.
                    if (processList.Count != 0)
                    {
                        m_baselineList = processList;
                        OnPropertyChanged("Baseline");
                        blloaded = true;
                    }


                }
            }
            catch
            {

            }

            if (!blloaded)
                RequestNewBaseline();
            else
                RequestNewProcessList();
        }

        /// <summary>
        /// Linear scan that returns the first entry whose PID equals the child's parent PID, or
        /// null when none does.
        /// </summary>
        public ProcessInfo_t FindParentProcess(ProcessInfo_t child, IEnumerable<ProcessInfo_t> processList)
        {
            foreach (ProcessInfo_t process in processList)
            {
                if (child.ParentProcessID == process.ProcessID)
                {
                    return process;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the restart prompt asynchronously on the UI thread so the pipe and timeout threads
        /// never wait on it. Yes, the default, sends the restart command to the service; No ends
        /// any outstanding refresh.
        /// </summary>
        private void RestartRequest()
        {
            // Configure the message box to be displayed
            m_mw.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                MessageBoxResult result = MessageBox.Show("Unable to access the Process list.\nRestarting AlarmDisk" +
                " may solve the problem.\nWould you like to restart AlarmDisk" +
                " now?\n\nSelect 'Yes' to restart now.", "Error", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);

                if (result == MessageBoxResult.Yes)
                {
                    AlarmDiskPipeClient.NonDataCmd(WndSrvcCmd.RESTART_AD);
                    return;
                }

                m_gettingProcessList = false;
                OnPropertyChanged("ProcessSync");
                return;
            }));
        }
    }
}
