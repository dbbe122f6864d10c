/*
 * Watches process starts and stops through WMI, takes snapshots of running processes, and sends
 * each result over the local named pipe PROCESS_CATCHER. SendNewProcessList starts the watchers
 * and sends one Initialize record holding the full list. After that, each start or stop event
 * sends one AddItem or RemoveItem record. Every send opens its own connection under sendLock, and
 * send failures are swallowed. CreateNewBaseline separately writes a snapshot to a file in
 * BASELINE_FOLDER.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Management;
using AlarmDiskShared;

namespace AlarmDiskService {
    public class ServiceProcessWatch {
        private NamedPipeClientStream m_speaker;
        private ManagementEventWatcher m_watchNewProcesses;
        private ManagementEventWatcher m_watchDelProcesses;

        private object sendLock = new Object();
        private object initLock = new Object();
        private object watchLock = new Object();
        private bool m_isWatching;
        private bool m_initializing;

        public ServiceProcessWatch() {
            // The watchers are only created here; nothing arrives until StartWatching. Their
            // handlers may run on other threads, which is why SendData serializes writes under
            // sendLock.
            m_watchNewProcesses = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStartTrace");
            m_watchNewProcesses.EventArrived += new EventArrivedEventHandler(ProcessCreated_EventArrived);

            m_watchDelProcesses = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStopTrace");
            m_watchDelProcesses.EventArrived += new EventArrivedEventHandler(ProcessDeleted_EventArrived);
        }

        /// <summary>
        /// Replaces any earlier stream with a new outbound client on the local machine and waits at
        /// most 1000 ms for the reader; a timeout or any other error gives false.
        /// </summary>
        private bool Connect() {
            try {
                if (m_speaker != null) m_speaker.Dispose();
                m_speaker = new NamedPipeClientStream(".", ADDefines.PROCESS_CATCHER,
                    PipeDirection.Out, PipeOptions.Asynchronous);
                m_speaker.Connect(1000);
            } catch {
                return false;
            }

            return true;
        }

        public void StopWatching() {
            if (m_watchNewProcesses != null)
                m_watchNewProcesses.Stop();
            if (m_watchDelProcesses != null)
                m_watchDelProcesses.Stop();
            m_isWatching = false;
        }
        /// <summary>
        /// watchLock and m_isWatching make repeated calls do nothing once both watchers run; if
        /// Start throws, the flag stays false and the next call tries again.
        /// </summary>
        public void StartWatching() {
            lock (watchLock) {
                if (!m_isWatching) {
                    try {
                        m_watchNewProcesses.Start();
                        m_watchDelProcesses.Start();
                        m_isWatching = true;
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// On any WMI error the wrapper still carries Action Initialize but a null list, which a
        /// reader must accept.
        /// </summary>
        public ProcessInfoWrapper_t GetNewProcessList() {
            try {
                using (ManagementObjectSearcher processSearcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_Process")) {
                    List<ProcessInfo_t> list = new List<ProcessInfo_t>();
                    foreach (ManagementBaseObject item in processSearcher.Get()) {
                        list.Add(new ProcessInfo_t(item));
                    }
                    return new ProcessInfoWrapper_t(list);
                }
            } catch { }
            return new ProcessInfoWrapper_t(null);
        }

        public void SendNewProcessList() {
            // TryEnter does not wait: a caller that finds initLock held returns without sending.
            // The flag is set under the lock, then the lock is released so the slow WMI query runs
            // outside it while later callers see m_initializing and skip.
            if (Monitor.TryEnter(initLock)) {
                if (!m_initializing) {
                    m_initializing = true;
                    Monitor.Exit(initLock);

                    try {
                        StartWatching();
                        SendData(GetNewProcessList());
                        m_initializing = false;
                    } catch { }
                } else {
                    Monitor.Exit(initLock);
                }
            }
        }

        private void ProcessCreated_EventArrived(object sender, EventArrivedEventArgs args) {
            using (ManagementObject process = new ManagementObject("Win32_Process.Handle='" + args.NewEvent["ProcessID"].ToString() + "'"))
                SendData(new ProcessInfoWrapper_t(new ProcessInfo_t(process), ProcessListAction.AddItem));
        }

        private void ProcessDeleted_EventArrived(object sender, EventArrivedEventArgs args) {
            // A stop trace carries only the name and ID, so every other field keeps the defaults
            // of the empty constructor, such as -1 and empty strings.
            ProcessInfo_t item = new ProcessInfo_t();
            item.Name = args.NewEvent["ProcessName"].ToString();
            item.ProcessID = Convert.ToInt32(args.NewEvent["ProcessID"]);
            SendData(new ProcessInfoWrapper_t(item, ProcessListAction.RemoveItem));
        }

        /// <summary>
        /// Each record gets its own connection: connect, write the record, then the four bytes of
        /// the int 1 in machine byte order, then close. If no reader connects, the record is
        /// dropped.
        /// </summary>
        private void SendData(ProcessInfoWrapper_t process) {
            lock (sendLock) {
                if (Connect()) {
                    try {
                        AlarmDiskPipe.Write(m_speaker, process);
                        m_speaker.Write(BitConverter.GetBytes(1), 0, 4);
                    }
                    catch { }
                    finally {
                        m_speaker.Close();
                    }
                }
            }
        }


        private void BaselineFolderCheck() {
            if (!Directory.Exists(ADDefines.BASELINE_FOLDER))
                Directory.CreateDirectory(ADDefines.BASELINE_FOLDER);
        }

        public List<ProcessInfo_t> CreateNewBaseline() {
            BaselineFolderCheck();

            try {
                List<ProcessInfo_t> list = new List<ProcessInfo_t>();
                using (ManagementObjectSearcher processSearcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
                using (ManagementObjectCollection processes = processSearcher.Get()) {
                    foreach (ManagementBaseObject item in processes) {
                        ProcessInfo_t newProc = new ProcessInfo_t(item);
                        newProc.PType = ProcessType.BaselineOnly;
                        list.Add(newProc);
                    }
                }

                // The file name is the current time as a Windows file time plus .bl, with one
                // record per line in the ToDataString format. Any failure here or in the query
                // returns null, but an error from BaselineFolderCheck escapes because it runs
                // outside the try.
                using (StreamWriter sw = new StreamWriter(ADDefines.BASELINE_FOLDER + DateTime.Now.ToFileTime() + ".bl")) {
                    foreach (ProcessInfo_t item in list) {
                        sw.WriteLine(item.ToDataString());
                    }
                }

                return list;
            }
            catch { }

            return null;
        }
    }
}
