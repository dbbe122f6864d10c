using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using AlarmDiskShared;

namespace AlarmDiskService {
    /// <summary>
    /// Checks the drives at each start, watches the processes for the UI and answers the UI on
    /// the data pipe, one command per connection.
    /// </summary>
    public class AlarmDiskService : ServiceBase {
        private static readonly String LOG_PATH = ADDefines.SMART_LOG_FOLDER + ADDefines.LOGFILE;
        private const String AD_KEY = @"SOFTWARE\MelsaRia\AlarmDisk";
        private const String PREFS_KEY = @"SOFTWARE\Brilato\2.0\Prefs";

        /// <summary>
        /// The log that survives restarts: the drives as last seen, the alerts not yet delivered,
        /// the watch paths (null until the UI first sends some) and the start and stop times.
        /// </summary>
        private ServiceDataPacket_t m_log;
        private ServiceProcessWatch m_processWatch;
        private NamedPipeServerStream m_dataPipe;
        private object m_pipeLock = new Object();
        private bool m_stopping;

        public AlarmDiskService() {
            ServiceName = ADDefines.EVENTLOG_SERVICE_NAME;
        }

        protected override void OnStart(string[] args) {
            m_log = LoadLog();
            m_log.devices = DriveCheck.Run(m_log.devices, m_log.alerts);
            m_log.startStopTimes.StartTimes.Add(DateTime.Now);
            SaveLog();

            m_processWatch = new ServiceProcessWatch();
            StartDataPipe();
        }

        protected override void OnStop() {
            lock (m_pipeLock) {
                m_stopping = true;
                m_dataPipe.Dispose();
            }
            m_processWatch.StopWatching();
            lock (m_log) {
                m_log.startStopTimes.StopTimes.Add(DateTime.Now);
                SaveLog();
            }
            StopUI();
        }

        private static ServiceDataPacket_t LoadLog() {
            try {
                using (FileStream fs = File.OpenRead(LOG_PATH))
                    return (ServiceDataPacket_t)new BinaryFormatter().Deserialize(fs);
            } catch {
                return new ServiceDataPacket_t {
                    devices = new List<SMARTLogEntry>(), alerts = new List<Alert>(), startStopTimes = new StartStopTimeLists()
                };
            }
        }

        private void SaveLog() {
            Directory.CreateDirectory(ADDefines.SMART_LOG_FOLDER);
            using (FileStream fs = File.Create(LOG_PATH))
                new BinaryFormatter().Serialize(fs, m_log);
        }

        private void StartDataPipe() {
            // The UI runs without rights, so on Windows every signed-in user may write to the pipe.
            // Mono has no pipe security.
            PipeSecurity security = null;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            m_dataPipe = new NamedPipeServerStream(ADDefines.DATA_PIPE_STREAM, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            m_dataPipe.BeginWaitForConnection(DataConnectionMade, null);
        }

        private void DataConnectionMade(IAsyncResult result) {
            try {
                m_dataPipe.EndWaitForConnection(result);
                Answer(m_dataPipe);
            } catch { }

            // The same instance waits for the next client, so commands are answered in turn and,
            // under Mono, a client that connected meanwhile is kept. A broken one is replaced.
            lock (m_pipeLock) {
                if (!m_stopping) {
                    try {
                        m_dataPipe.Disconnect();
                        m_dataPipe.BeginWaitForConnection(DataConnectionMade, null);
                    } catch {
                        m_dataPipe.Dispose();
                        StartDataPipe();
                    }
                }
            }
        }

        /// <summary>
        /// One command as AlarmDiskPipeClient sends it: the Int32 command, the objects its branch
        /// reads or writes, then the client's Int32 success 1. What the command changes is done
        /// only after that word.
        /// </summary>
        private void Answer(Stream pipe) {
            WndSrvcCmd command = (WndSrvcCmd)ReadInt(pipe);
            Object data = null;
            lock (m_log) {
                switch (command) {
                    case WndSrvcCmd.INIT:
                        AlarmDiskPipe.Write(pipe, m_log.devices);
                        AlarmDiskPipe.Write(pipe, m_log.alerts);
                        AlarmDiskPipe.Write(pipe, (Object)m_log.fsysPaths ?? ADDefines.FSC_SET_DEFAULT_PATH);
                        AlarmDiskPipe.Write(pipe, m_log.startStopTimes);
                        break;
                    case WndSrvcCmd.DEVICELIST:
                    case WndSrvcCmd.IGNORE_DEVICE_RESULT:
                        AlarmDiskPipe.Write(pipe, m_log.devices);
                        break;
                    case WndSrvcCmd.REFRESH_PROCESS_LIST:
                    case WndSrvcCmd.RESTART_AD:
                        AlarmDiskPipe.Write(pipe, true);
                        break;
                    case WndSrvcCmd.GET_NEW_BASELINE:
                        AlarmDiskPipe.Write(pipe, m_processWatch.CreateNewBaseline());
                        break;
                    case WndSrvcCmd.GET_USB_DEV_LIST:
                    case WndSrvcCmd.GET_PREVIOUS_ALERT_DATA:
                        break;
                    default:
                        // The commands the UI sends with AlarmDiskPipeClient.Write carry one object.
                        data = AlarmDiskPipe.Read(pipe);
                        break;
                }
            }
            if (ReadInt(pipe) != 1)
                return;

            switch (command) {
                case WndSrvcCmd.INIT:
                    // Delivered: each alert is sent once.
                    lock (m_log) {
                        m_log.alerts.Clear();
                        SaveLog();
                    }
                    break;
                case WndSrvcCmd.IGNORE_DEVICE_BY_NAME:
                    lock (m_log) {
                        foreach (SMARTLogEntry entry in m_log.devices)
                            if (entry.DeviceID.Equals(data) && entry.Condition == DriveCondition.DISCONNECTED) {
                                entry.Condition = DriveCondition.DISCONNECTED_BUT_IGNORED;
                                entry.IgnoreDate = DateTime.Now.ToBinary();
                            }
                        SaveLog();
                    }
                    break;
                case WndSrvcCmd.FILESYS_WATCH_PATHS:
                    if (data is List<FileSysWatchPacket>) {
                        lock (m_log) {
                            m_log.fsysPaths = (List<FileSysWatchPacket>)data;
                            SaveLog();
                        }
                    }
                    break;
                case WndSrvcCmd.REFRESH_PROCESS_LIST:
                    m_processWatch.SendNewProcessList();
                    break;
                case WndSrvcCmd.RESTART_AD:
                    m_processWatch.StopWatching();
                    m_processWatch = new ServiceProcessWatch();
                    StopUI();
                    break;
                case WndSrvcCmd.VISTA_DEMO:
                case WndSrvcCmd.VISTA_REG:
                case WndSrvcCmd.VISTA_UPDATE:
                    if (data is string)
                        StoreRegistration(command, (string)data);
                    break;
            }
        }

        /// <summary>
        /// The registry values that Activation reads and that a UI without rights cannot write.
        /// The value is stored as the UI sent it.
        /// </summary>
        private static void StoreRegistration(WndSrvcCmd command, string value) {
            using (RegistryKey ad = Registry.LocalMachine.CreateSubKey(AD_KEY)) {
                switch (command) {
                    case WndSrvcCmd.VISTA_DEMO:
                        ad.SetValue("ADV", "demo");
                        ad.SetValue("ADL", value);
                        break;
                    case WndSrvcCmd.VISTA_REG:
                        using (RegistryKey prefs = Registry.LocalMachine.CreateSubKey(PREFS_KEY)) {
                            int n = 0;
                            while (prefs.GetValue("DEVICE_STRING" + n) != null)
                                n++;
                            prefs.SetValue("DEVICE_STRING" + n, value);
                        }
                        ad.SetValue("ADV", "full");
                        break;
                    case WndSrvcCmd.VISTA_UPDATE:
                        ad.SetValue("warning", value);
                        break;
                }
            }
        }

        /// <summary>
        /// Tells a running UI to exit, through its QuitterPipe.
        /// </summary>
        private static void StopUI() {
            try {
                using (NamedPipeClientStream quitter = new NamedPipeClientStream(".", ADDefines.QUITTERS_PIPE_STREAM, PipeDirection.Out)) {
                    quitter.Connect(1000);
                    AlarmDiskPipe.Write(quitter, ADDefines.STRING_TO_STOP_UI);
                    quitter.Write(BitConverter.GetBytes(1), 0, 4);
                }
            } catch { }
        }

        private static int ReadInt(Stream pipe) {
            byte[] word = new byte[4];
            if (pipe.Read(word, 0, 4) != 4)
                throw new EndOfStreamException();
            return BitConverter.ToInt32(word, 0);
        }
    }
}
