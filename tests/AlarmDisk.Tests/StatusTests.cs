/*
 * Checks that Status.OSName starts with the PRETTY_NAME of /etc/os-release followed by " (", and
 * that InstallDate starts with its fixed prefix.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlarmDisk.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StatusNamesTheSystemAndItsInstallDate()
        {
            string pretty = File.ReadAllLines("/etc/os-release")
                .First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');

            Assert.StartsWith(pretty + " (", Status.OSName);
            Assert.StartsWith("System Installed ", Status.InstallDate);
        }
    }
}
