/*
 * Runs as a Windows service, or with /i or /u installs or removes itself through the installers in
 * its own assembly. Switches are handled one by one in the order given, so /i /u installs and then
 * uninstalls; any other argument is ignored, and with arguments the service itself is never run.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;
using Microsoft.Win32;

namespace AlarmDiskService {
    static class Program {
        static void Main(string[] args) {
            if (args.Length > 0) {
                foreach (String arg in args) {
                    switch (arg) {
                        case "/i":
                            if (!SelfInstaller.Install())
                                Console.Error.WriteLine("The service could not be installed.");
                            break;
                        case "/u":
                            if (!SelfInstaller.Uninstall())
                                Console.Error.WriteLine("The service could not be uninstalled.");
                            break;
                        default:
                            break;
                    }
                }
            } else {
                // With no arguments, ServiceBase.Run hands this thread to the service control
                // manager and returns only after the service stops.
                ServiceBase.Run(new ServiceBase[] { new AlarmDiskService() });
            }
        }
    }

    public class SelfInstaller {
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;
        public static bool Install() {
            try {
                string[] args = new string[] {
                    "/LogToConsole=false", "/LogFile=", _exePath
                };
                
                // Any exception from the installer is caught and reported only as false, so its
                // details are lost.
                ManagedInstallerClass.InstallHelper(args);
            } catch { return false; }
            return true;
        }
        public static bool Uninstall() {
            try {
                string[] args = new string[] {
                    "/u", "/LogToConsole=false", "/LogFile=", _exePath
                };

                ManagedInstallerClass.InstallHelper(args);
            } catch { return false; }
            return true;
        }
    }
}
