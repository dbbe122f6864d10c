/*
 * Checks DriveInterface against drives listed in a text file named by the ALARMDISK_DRIVES
 * environment variable, one drive per line with fields split by '|'. WithDrives writes the lines
 * to a temporary file and points the variable at it for the life of one DriveInterface. It then
 * restores the variable and deletes the file, even when the check throws.
 */
using System;
using System.IO;
using AlarmDiskShared;
using ATA_Devices;
using Xunit;

namespace AlarmDisk.Tests
{
    public class DriveInterfaceTests
    {
        // Runs check with ALARMDISK_DRIVES naming a file of these lines, then restores the variable.
        private static void WithDrives(string[] lines, Action<DriveInterface> check)
        {
            string file = Path.GetTempFileName();
            string old = Environment.GetEnvironmentVariable("ALARMDISK_DRIVES");
            try
            {
                File.WriteAllLines(file, lines);
                Environment.SetEnvironmentVariable("ALARMDISK_DRIVES", file);
                using (var drives = new DriveInterface())
                    check(drives);
            }
            finally
            {
                // Setting null removes the variable when it had no value before.
                Environment.SetEnvironmentVariable("ALARMDISK_DRIVES", old);
                File.Delete(file);
            }
        }

        [Fact]
        public void DrivesAnswerIdentitySmartAndHiddenAreas()
        {
            WithDrives(new[] {
                "ST3500418AS|5VM1ABCD|CC38|1234|1000000|1000000|1000000|100",
                "WDC WD5000AAKS-00V1A0|WD-WCAWF1234567|05.01D05|7|900000|1000000|1200000|100",
                // Over 2^28 sectors the 48-bit reads answer: a plain drive, then an HPA of 167 sectors.
                "ST1000DM003|Z1D2EFGH|CC43|9|1953525167|1953525167|1953525167|100",
                "ST1000DM003|Z1D2IJKL|CC43|9|1953525000|1953525167|1953525167|100" }, drives =>
            {
                Assert.Equal(4, drives.DriveCount);
                Assert.Equal("ST3500418AS", drives.GetDriveModelNum(0));
                Assert.Equal("5VM1ABCD", drives.GetDriveSerialNum(0));
                Assert.Equal("CC38", drives.GetDriveFirmRev(0));
                Assert.Equal("WDC WD5000AAKS-00V1A0", drives.GetDriveModelNum(1));
                Assert.Equal("WD-WCAWF1234567", drives.GetDriveSerialNum(1));
                Assert.Equal("05.01D05", drives.GetDriveFirmRev(1));

                RawSMARTAttributes values = null;
                RawSMARTThreshold thresholds = null;
                Assert.True(drives.GetSmartAttributes(0, ref values));
                Assert.True(drives.GetSmartThresholds(0, ref thresholds));
                // The fourth field of the first drive, 1234, comes back as the raw value of
                // attribute 12 once values and thresholds are combined.
                Assert.Equal(1234, new SMARTAttributes(values, thresholds).GetRaw(12));

                // In these lines, a fifth field below the sixth goes with HasHPA, and a sixth
                // below the seventh goes with HasDCO: the second drive (900000, 1000000, 1200000)
                // has both, and the fourth (1953525000, 1953525167, 1953525167) has only HasHPA.
                Assert.False(drives.HasHPA(0));
                Assert.False(drives.HasDCO(0));
                Assert.True(drives.HasHPA(1));
                Assert.True(drives.HasDCO(1));
                Assert.False(drives.HasHPA(2));
                Assert.False(drives.HasDCO(2));
                Assert.True(drives.HasHPA(3));
                Assert.False(drives.HasDCO(3));
            });
        }

        [Fact]
        public void EmptyDrivesFileGivesNoDrives()
        {
            // An empty file gives a count of zero rather than an error.
            WithDrives(new string[0], drives => Assert.Equal(0, drives.DriveCount));
        }
    }
}
