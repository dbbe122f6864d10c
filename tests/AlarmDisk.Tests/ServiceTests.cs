/*
 * Runs AlarmDiskService inside the test process, invoking its non-public OnStart and OnStop by
 * reflection, with its drives read from a temporary file named by ALARMDISK_DRIVES. Tests talk to
 * it over its named pipes through AlarmDiskPipeClient, as the UI would. Start writes the drive
 * lines and starts a new service; Stop shuts it down and clears m_service. Calling Start, Stop and
 * Start again lets a test see how the second run compares its drives with what the first run
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlarmDiskShared;
using Microsoft.Win32;
using Xunit;

namespace AlarmDisk.Tests
{
    /// <summary>
    /// The service runs in this process on the kernel32 and WMI stand-ins; the tests talk to it
    /// through the UI's own client code. Its log is moved aside for each test and put back after.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Full path of the service log; the constructor moves an existing log aside to a .test
        /// name, and Dispose moves it back.
        /// </summary>
        static readonly string LOG = ADDefines.SMART_LOG_FOLDER + ADDefines.LOGFILE;
        readonly string m_drives = Path.GetTempFileName();
        /// <summary>
        /// Read when the fields initialise, before the constructor changes the variable, so Dispose
        /// can restore the earlier value.
        /// </summary>
        readonly string m_oldDrives = Environment.GetEnvironmentVariable("ALARMDISK_DRIVES");
        AlarmDiskService.AlarmDiskService m_service;

        public ServiceTests()
        {
            Environment.SetEnvironmentVariable("ALARMDISK_DRIVES", m_drives);
            if (File.Exists(LOG))
                File.Move(LOG, LOG + ".test");
        }

        public void Dispose()
        {
            try
            {
                // Stops a service that a test left running, such as after a failed assert; tests
                // that call Stop themselves leave m_service null.
                if (m_service != null)
                    Stop();
            }
            finally
            {
                // The test's log goes first because File.Move throws when the target already
                // exists.
                File.Delete(LOG);
                if (File.Exists(LOG + ".test"))
                    File.Move(LOG + ".test", LOG);
                File.Delete(m_drives);
                Environment.SetEnvironmentVariable("ALARMDISK_DRIVES", m_oldDrives);
            }
        }

        void Start(params string[] drives)
        {
            // The drive lines are written before the service is built and started.
            File.WriteAllLines(m_drives, drives);
            m_service = new AlarmDiskService.AlarmDiskService();
            Call("OnStart", new object[] { new string[0] });
        }

        void Stop()
        {
            // The client does not wait for the service to act on what it sent, but the service
            // answers in turn: once this is answered, the last command is done.
            AlarmDiskPipeClient.Read(WndSrvcCmd.DEVICELIST);
            Call("OnStop", null);
            m_service = null;
        }

        void Call(string name, object[] args)
        {
            // These flags find only non-public instance methods, so OnStart and OnStop must stay
            // non-public for the lookup to succeed.
            typeof(AlarmDiskService.AlarmDiskService).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_service, args);
        }

        static ServiceDataPacket_t Init()
        {
            return (ServiceDataPacket_t)AlarmDiskPipeClient.Read(WndSrvcCmd.INIT);
        }

        static string Drive(string model, string serial, int pcc)
        {
            // Drive("M", "S", 10) gives "M|S|FW01|10|1000000|1000000|1000000|100"; only the model,
            // the serial and the count vary.
            return model + "|" + serial + "|FW01|" + pcc + "|1000000|1000000|1000000|100";
        }

        [Fact]
        public void InitAnswersTheDrivesAndKeepsTheWatchPaths()
        {
            Start(Drive("ST3500418AS", "S1", 10), Drive("WDC WD10EZEX", "W1", 20));
            ServiceDataPacket_t init = Init();
            Assert.Equal(new[] { "ST3500418AS", "WDC WD10EZEX" }, init.devices.Select(d => d.DeviceID.Model));
            Assert.All(init.devices, d => Assert.Equal(DriveCondition.CONNECTED, d.Condition));
            Assert.Equal(ADDefines.DEFAULT_FSC_WATCH_PATH, init.fsysPaths.Single().path);
            Assert.Single(init.startStopTimes.StartTimes);

            // Writing FILESYS_WATCH_PATHS replaces the default path, as the next INIT shows.
            Assert.True(AlarmDiskPipeClient.Write(WndSrvcCmd.FILESYS_WATCH_PATHS,
                new List<FileSysWatchPacket> { new FileSysWatchPacket(@"C:\data", false) }));
            Assert.Equal(@"C:\data", Init().fsysPaths.Single().path);
        }

        [Fact]
        public void AClientThatBreaksOffLeavesThePipeAnswering()
        {
            Start(Drive("ST3500418AS", "S1", 10));
            using (var client = new NamedPipeClientStream(".", ADDefines.DATA_PIPE_STREAM, PipeDirection.InOut))
            {
                client.Connect(2000);
                // A command word, then a second word of 1000 with nothing after it, then the
                // client closes; the service must drop this client and still answer the INIT
                // below.
                client.Write(BitConverter.GetBytes((int)WndSrvcCmd.FILESYS_WATCH_PATHS), 0, 4);
                client.Write(BitConverter.GetBytes(1000), 0, 4);
            }
            Assert.Equal("ST3500418AS", Init().devices.Single().DeviceID.Model);
        }

        [Fact]
        public void AGoneDriveAlertsOnceAndCanBeIgnored()
        {
            Start(Drive("ST3500418AS", "S1", 10), Drive("WDC WD10EZEX", "W1", 20));
            // The first run records both drives and the second sees one, so the missing drive
            // comes back DISCONNECTED with one alert.
            Stop();
            Start(Drive("ST3500418AS", "S1", 10));

            ServiceDataPacket_t init = Init();
            SMARTLogEntry gone = init.devices.Single(d => d.DeviceID.Model == "WDC WD10EZEX");
            Assert.Equal(DriveCondition.DISCONNECTED, gone.Condition);
            Assert.Equal(EnumAlert.DRIVE_DISCONNECTED, init.alerts.Single().Type);
            // A second INIT has no alerts, so the alert is handed over once.
            Assert.Empty(Init().alerts);

            Assert.True(AlarmDiskPipeClient.Write(WndSrvcCmd.IGNORE_DEVICE_BY_NAME, gone.DeviceID));
            // IGNORE_DEVICE_RESULT reads back the device list, showing the ignored drive's new
            // condition and a nonzero IgnoreDate.
            var devices = (List<SMARTLogEntry>)AlarmDiskPipeClient.Read(WndSrvcCmd.IGNORE_DEVICE_RESULT);
            gone = devices.Single(d => d.DeviceID.Model == "WDC WD10EZEX");
            Assert.Equal(DriveCondition.DISCONNECTED_BUT_IGNORED, gone.Condition);
            Assert.NotEqual(0, gone.IgnoreDate);
        }

        [Fact]
        public void APowerCycleCountThatJumpsIsAMismatch()
        {
            Start(Drive("ST3500418AS", "S1", 10), Drive("WDC WD10EZEX", "W1", 20));
            Stop();
            // Counts go from 10 to 11 and from 20 to 22: a step of one passes, while a step of two
            // is a mismatch that keeps 20 as PrevPCC and raises one alert naming that drive.
            Start(Drive("ST3500418AS", "S1", 11), Drive("WDC WD10EZEX", "W1", 22));

            ServiceDataPacket_t init = Init();
            Assert.False(init.devices[0].HasPCCMismatch);
            Assert.True(init.devices[1].HasPCCMismatch);
            Assert.Equal(20, init.devices[1].PrevPCC);
            DeviceAlert alert = (DeviceAlert)init.alerts.Single();
            Assert.Equal(EnumAlert.DRIVE_PCC_MISMATCH, alert.Type);
            Assert.Equal(init.devices[1].DeviceID, alert.Device);
        }

        [Fact]
        public void RegisterDemoStoresTheDemoKey()
        {
            Start();
            Assert.True(Activation.RegisterDemo());
            Stop();
            // Opened writable so the test can delete both values it checked.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MelsaRia\AlarmDisk", true))
            {
                Assert.Equal("demo", key.GetValue("ADV"));
                Assert.Matches("^[0-9A-F]{76}$", (string)key.GetValue("ADL"));
                key.DeleteValue("ADV");
                key.DeleteValue("ADL");
            }
        }

        [Fact]
        public void ProcessListGoesToTheCatcherAndABaselineIsSaved()
        {
            Start();
            int me = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The watch, started by the request, also sends each process start and stop, and waits
            // a second for every one that finds no catcher: this one listens until the service stops.
            using (var catcher = new NamedPipeServerStream(ADDefines.PROCESS_CATCHER, PipeDirection.In))
            {
                // The wait starts before the request, so the first message the service sends to
                // the catcher finds a listener.
                Task wait = catcher.WaitForConnectionAsync();
                Assert.True(AlarmDiskPipeClient.NonDataCmd(WndSrvcCmd.REFRESH_PROCESS_LIST));
                ProcessInfoWrapper_t got;
                // Each connection carries one message, so the pipe is disconnected and waits
                // again; start and stop messages are read past until the Initialize list arrives.
                do
                {
                    Assert.True(wait.Wait(20000));
                    got = (ProcessInfoWrapper_t)AlarmDiskPipe.Read(catcher);
                    catcher.Disconnect();
                    wait = catcher.WaitForConnectionAsync();
                } while (got.Action != ProcessListAction.Initialize);
                Assert.Contains(got.Initialize, p => p.ProcessID == me);

                // Baseline files written from one second before the request onward are taken as
                // made by it, and are deleted after the check.
                DateTime before = DateTime.Now.AddSeconds(-1);
                var baseline = (List<ProcessInfo_t>)AlarmDiskPipeClient.Read(WndSrvcCmd.GET_NEW_BASELINE);
                Assert.Contains(baseline, p => p.ProcessID == me && p.PType == ProcessType.BaselineOnly);
                string[] made = Directory.GetFiles(ADDefines.BASELINE_FOLDER, "*.bl").Where(f => File.GetLastWriteTime(f) >= before).ToArray();
                Assert.NotEmpty(made);
                foreach (string file in made)
                    File.Delete(file);
                Stop();
            }
        }

        [Fact]
        public void StoppingTellsTheUIToQuit()
        {
            Start();
            using (var quitter = new NamedPipeServerStream(ADDefines.QUITTERS_PIPE_STREAM, PipeDirection.In))
            {
                Task wait = quitter.WaitForConnectionAsync();
                // Stopping makes the service connect to the quitters pipe and write
                // STRING_TO_STOP_UI, which must arrive within five seconds.
                Stop();
                Assert.True(wait.Wait(5000));
                Assert.Equal(ADDefines.STRING_TO_STOP_UI, AlarmDiskPipe.Read(quitter));
            }
            // With no service to answer, a command is not reported as sent.
            Assert.False(AlarmDiskPipeClient.NonDataCmd(WndSrvcCmd.RESTART_AD));
        }
    }
}
