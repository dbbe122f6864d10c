/*
 * Exercises AlertWatch against its two data files: each test builds a watch, creates and accepts
 * alerts, then builds another watch over the same files to see what was written and what loads
 * back. The constructor keeps the bytes of any strla.dat and strlaf.dat already present and
 * deletes both, so every test starts with neither; Dispose deletes what the test wrote and writes
 * the kept bytes back. Each watch reports its tray level through m_tray.Add, so the last entry of
 * m_tray is the level after the latest change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlarmDiskShared;
using Xunit;

namespace AlarmDisk.Tests
{
    /// <summary>
    /// AlertWatch keeps its data files at ADDefines.COMMON_APPDATA, which its constructor reads at
    /// once; the tests use that folder and put back whatever files were there before.
    /// </summary>
    public class AlertWatchTests : IDisposable
    {
        /// <summary>
        /// One drive identity for all tests; a reloaded DeviceAlert's Device must equal it.
        /// </summary>
        static readonly DeviceIDInfo Drive = new DeviceIDInfo("WDC WD10EZEX", "WD-1234", "01.01A01");
        /// <summary>
        /// Prior file contents by full path, filled only for files that existed before the test.
        /// </summary>
        readonly Dictionary<string, byte[]> m_saved = new Dictionary<string, byte[]>();
        readonly List<AlertWarning> m_tray = new List<AlertWarning>();

        public AlertWatchTests()
        {
            Directory.CreateDirectory(ADDefines.COMMON_APPDATA);
            foreach (string file in DataFiles())
            {
                if (File.Exists(file))
                    m_saved[file] = File.ReadAllBytes(file);
                // Deleted whether kept or not; File.Delete does nothing when the file is missing.
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            foreach (string file in DataFiles())
            {
                // Deleted before restoring, so a file that was absent before the test is absent
                // after it.
                File.Delete(file);
                if (m_saved.ContainsKey(file))
                    File.WriteAllBytes(file, m_saved[file]);
            }
        }

        static string[] DataFiles()
        {
            return new[] { ADDefines.COMMON_APPDATA + "\\strla.dat", ADDefines.COMMON_APPDATA + "\\strlaf.dat" };
        }

        AlertWatch NewWatch()
        {
            return new AlertWatch(m_tray.Add);
        }

        [Fact]
        public void AddWritesTheAlertsCountsThemAndANewWatchLoadsThemBack()
        {
            AlertWatch watch = NewWatch();
            watch.CreateAlert(EnumAlert.DRIVE_PCC_MISMATCH, Drive);
            watch.CreateAlert(EnumAlert.REMOVE_CHILD, @"C:\Users\me\Documents");

            Assert.True(new FileInfo(watch.dataFile).Length > 0);
            // Counts run severe, moderate, minor: the mismatch counts as one severe alert and the
            // removed child as one minor alert.
            Assert.Equal(new[] { 1, 0, 1 }, new[] { watch.SevereAlertCount, watch.ModerateAlertCount, watch.MinorAlertCount });

            AlertWatch later = NewWatch();
            // Comparing DataString forms checks order and content together without relying on
            // Alert equality.
            Assert.Equal(watch.Alerts.Select(a => a.DataString()), later.Alerts.Select(a => a.DataString()));
            Assert.IsType<DeviceAlert>(later.Alerts[0]);
            Assert.Equal(Drive, ((DeviceAlert)later.Alerts[0]).Device);
            Assert.Equal(new[] { 1, 0, 1 }, new[] { later.SevereAlertCount, later.ModerateAlertCount, later.MinorAlertCount });
        }

        [Fact]
        public void AcceptMovesAnAlertToAcceptedAndALaterWatchNoLongerLoadsItAsOpen()
        {
            AlertWatch watch = NewWatch();
            watch.CreateAlert(EnumAlert.DRIVE_DISCONNECTED, Drive);
            watch.CreateAlert(EnumAlert.REMOVE_CHILD, @"C:\Users\me\Documents");
            Alert first = watch.Alerts[0];

            watch.Accept(first);

            Assert.Equal(new[] { @"C:\Users\me\Documents" }, watch.Alerts.Select(a => a.Message));
            Assert.Same(first, Assert.Single(watch.Accepted));
            Assert.NotEqual(DateTime.MinValue, first.AcceptedDate);

            AlertWatch later = NewWatch();
            Assert.Equal(new[] { @"C:\Users\me\Documents" }, later.Alerts.Select(a => a.Message));
            Assert.Equal(first.DataString(), Assert.Single(later.Accepted).DataString());
        }

        [Fact]
        public void ClearAlertDataEmptiesAccepted()
        {
            AlertWatch watch = NewWatch();
            watch.CreateAlert(EnumAlert.DRIVE_DISCONNECTED, Drive);
            watch.Accept(watch.Alerts[0]);

            watch.ClearAlertData();

            // Clearing leaves Accepted holding one NoAlert instead of nothing, and a new watch
            // loads the same.
            Assert.IsType<NoAlert>(Assert.Single(watch.Accepted));
            Assert.False(watch.CanSaveAlerts);
            Assert.IsType<NoAlert>(Assert.Single(NewWatch().Accepted));
        }

        [Fact]
        public void TrayGoesFromSevereToNoneAsTheLastOpenAlertIsAccepted()
        {
            AlertWatch watch = NewWatch();
            watch.CreateAlert(EnumAlert.DRIVE_PCC_MISMATCH, Drive);
            watch.CreateAlert(EnumAlert.DRIVE_DISCONNECTED, Drive);
            // The mismatch sets Severe and the disconnect is Moderate; accepting the first alert
            // drops the tray to Moderate, and accepting the other drops it to None.
            Assert.Equal(AlertWarning.Severe, m_tray.Last());

            watch.Accept(watch.Alerts[0]);
            Assert.Equal(AlertWarning.Moderate, m_tray.Last());

            watch.Accept(watch.Alerts[0]);
            Assert.Equal(AlertWarning.None, m_tray.Last());
            // With nothing open, Alerts holds one NoAlert and dataFile shrinks to zero bytes.
            Assert.IsType<NoAlert>(Assert.Single(watch.Alerts));
            Assert.Equal(0, new FileInfo(watch.dataFile).Length);
        }
    }
}
