/*
 * Builds a ProcessInfo_t from the WMI Win32_Process object of the test's own process and compares
 * its fields with Process and /proc/self.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using AlarmDiskShared;
using Xunit;

namespace AlarmDisk.Tests
{
    public class ProcessInfoTests
    {
        [Fact]
        public void ProcessInfoFromWmiDescribesThisProcess()
        {
            Process self = Process.GetCurrentProcess();
            var info = new ProcessInfo_t(new ManagementObject("Win32_Process.Handle='" + self.Id + "'"));

            Assert.Equal(self.Id, info.ProcessID);
            Assert.Equal(File.ReadAllText("/proc/self/comm").TrimEnd('\n'), info.Name);
            // That file separates and ends arguments with NUL bytes, so the last NUL is trimmed
            // and the rest become spaces.
            Assert.Equal(File.ReadAllText("/proc/self/cmdline").TrimEnd('\0').Replace('\0', ' '), info.CommandLine);
            Assert.Equal(self.MainModule.FileName, info.ExePath);
            Assert.Equal(Environment.UserName, info.User);
        }
    }
}
