/*
 * Supplies system details for binding. Uptime refreshes through a WMI watcher, and the OS name,
 * install date and administrator check are computed on each call. StartUpdates creates the watcher
 * once and starts it. Each event recomputes uptime from LastBootUpTime and raises PropertyChanged
 * for "Uptime". StopUpdates stops the watcher but keeps it for a later restart, and DisposeWatcher
 * releases it for good.
 */
using System;
using System.Text;
using System.Management;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Security.AccessControl;
using AlarmDiskShared;

namespace AlarmDisk
{
	public class Status : INotifyPropertyChanged
	{
		/// <summary>
		/// The lock and m_isWatching keep concurrent or repeated calls from starting twice. If
		/// creating or starting the watcher throws, the flag is reset so a later call can try
		/// again.
		/// </summary>
		public void StartUpdates()
		{
			lock (this)
				if (!m_isWatching)
					try {
						m_isWatching = true;
						if (uptimeWMIWatch == null) {
							uptimeWMIWatch = new ManagementEventWatcher(
									"SELECT * FROM __InstanceModificationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_OperatingSystem'");
							uptimeWMIWatch.EventArrived += uptimeWMIWatch_EventArrived;
						}
						uptimeWMIWatch.Start();
					} catch {
						m_isWatching = false;
					}
		}

		public void StopUpdates()
		{
			try {
				if (uptimeWMIWatch != null)
					uptimeWMIWatch.Stop();
			} catch {
			}
			m_isWatching = false;
		}

		public void DisposeWatcher()
		{
			if (uptimeWMIWatch != null) {
				uptimeWMIWatch.Stop();
				uptimeWMIWatch.Dispose();
				uptimeWMIWatch = null;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(string item)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(item));
		}

		/// <summary>
		/// All errors are swallowed, leaving the previous uptime text. An unparsable boot time,
		/// returned as MinValue, skips the update.
		/// </summary>
		void uptimeWMIWatch_EventArrived(object sender, EventArrivedEventArgs e)
		{
			try {
				TimeSpan uptime = TimeSpan.MinValue;
				ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
				if (instance != null) {
					//Get the time stamp of the last boot
					DateTime uptimeStart = ADDefines.ParseCIMDate(instance.GetPropertyValue("LastBootUpTime") as string);
					if (uptimeStart != DateTime.MinValue) {
						//Compare that time to the current time to get the difference
						DateTime now = DateTime.Now;
						uptime = now.Subtract(uptimeStart);
						m_uptime = "Uptime -- " + uptime.Days + " days, " + uptime.Hours + " hours, "
									+ uptime.Minutes + " minutes, " + uptime.Seconds + " seconds, " 
									+ uptime.Milliseconds + " milliseconds";
						NotifyPropertyChanged("Uptime");
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Builds the caption, then " Service Pack N" only when the major number is not "0"
		/// (Environment's service-pack text is used if WMI gives none). Next come the bitness and,
		/// on a new line, the build. With no caption it falls back to GetOSLegacy, and any query
		/// failure yields a fixed "Unidentified" text.
		/// </summary>
		public static string OSName {
			get {
				ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
				StringBuilder osName = new StringBuilder();
				int arch = 0;
				try {
					foreach (ManagementObject os in searcher.Get()) {
						try {
							osName.Append((os.GetPropertyValue("Caption") as string).Trim());
						} catch {
						}
						if (osName.Length != 0) {
							//Append service pack
							string data = null;
							try {
								data = os.GetPropertyValue("ServicePackMajorVersion").ToString();
							} catch {
								data = null;
							}
							if (data != null) {
								if (data != "0")
									osName.Append(" Service Pack " + data);
							} else
								osName.Append(" " + Environment.OSVersion.ServicePack.Trim());

							//Append Architecture (if applicable)
							try {
								data = os.GetPropertyValue("OSArchitecture") as string;
							} catch {
								data = null;
							}
							if (data != null) {
								// Without OSArchitecture, PROCESSOR_ARCHITECTURE decides, and any
								// value not starting with "x86" counts as 64-bit.
								arch = data.Contains("64") ? 64 : 32;
							} else {
								var prcArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
								if (!string.IsNullOrEmpty(prcArch))
									arch = 0 == string.Compare(prcArch, 0, "x86", 0, 3, true) ? 32 : 64;
							}
							if (arch != 0)
								osName.Append(" (" + arch + "-bit)");

							//Append build
							try {
								data = os.GetPropertyValue("BuildNumber") as string;
							} catch {
								data = null;
							}
							if (data != null)
								osName.Append("\nBuild (" + data.Trim() + ")");
						}
					}
					if (osName.Length == 0) {
						osName.Append(GetOSLegacy());
						if (arch != 0)
							osName.Append(" (" + arch + "-bit)");
					}
				} catch (Exception) {
					osName = new StringBuilder();
					osName.Append("Microsoft Windows (Unidentified OS)");
				}
				return osName.ToString();
			}
		}

		/// <summary>
		/// When several instances are returned, the last parsable install date wins.
		/// </summary>
		public static string InstallDate {
			get {
				string retVal = "Unknown System Installation Date";
				try {
					ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
					foreach (ManagementObject os in searcher.Get()) {
						DateTime installD = ADDefines.ParseCIMDate(os.GetPropertyValue("InstallDate").ToString());
						if (installD != DateTime.MinValue)
							retVal = "System Installed " + installD.ToLongDateString() + ", " + installD.ToShortTimeString();
					}
				} catch {
				}
				return retVal;
			}
		}

		public string Uptime {
			get {
				return m_uptime;
			}
		}

		/// <summary>
		/// Returns only the version label plus service-pack text, for example "XP" followed by the
		/// service pack. It returns an empty string for unmatched versions, and NT 6 with any minor
		/// number other than 0 is reported as "7".
		/// </summary>
		private static string GetOSLegacy()
		{
			OperatingSystem os = Environment.OSVersion;
			Version vs = os.Version;
			StringBuilder osName = new StringBuilder();

			if (os.Platform == PlatformID.Win32Windows) {
				// This is a pre-NT version of Windows
				switch (vs.Minor) {
					case 0:
						osName.Append("95");
						break;

					case 10:
						if (vs.Build == 2222)
							osName.Append("98SE");
						else
							osName.Append("98");
						break;

					case 90:
						osName.Append("Me");
						break;

				}
			} else {
				if (os.Platform == PlatformID.Win32NT) {
					switch (vs.Major) {
						case 3:
							osName.Append("NT 3.51");
							break;
						case 4:
							osName.Append("NT 4.0");
							break;

						case 5:
							if (vs.Minor == 0)
								osName.Append("2000");
							else
								osName.Append("XP");
							break;

						case 6:
							if ((vs.Minor == 0)) {
								osName.Append("Vista");
							} else {
								osName.Append("7");
							}
							break;
					}
				}
			}

			if (osName.Length != 0)
				osName.Append(" " + Environment.OSVersion.ServicePack.Trim());

			return osName.ToString();
		}

		/// <summary>
		/// On NT 5 and earlier it checks the current token's roles. Later versions check the
		/// account's membership in the machine's local Administrators group through
		/// AccountManagement.
		/// </summary>
		public static bool IsAdGroup()
		{
			bool isAdmin = false;
			OperatingSystem os = Environment.OSVersion;
			if ((os.Platform == PlatformID.Win32NT) && (os.Version.Major <= 5)) {
				WindowsIdentity user = WindowsIdentity.GetCurrent();
				WindowsPrincipal user_princ = new WindowsPrincipal(user);
				isAdmin = user_princ.IsInRole(WindowsBuiltInRole.Administrator);
			} else {
				// The group is looked up by its well-known SID, as its name follows the system's language.
				using (UserPrincipal user_princ = UserPrincipal.Current)
				using (PrincipalContext machine_princ = new PrincipalContext(ContextType.Machine, null))
					isAdmin = user_princ.IsMemberOf(machine_princ, IdentityType.Sid,
						new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value);
			}
			return isAdmin;
		}

		/// <summary>
		/// Created lazily by StartUpdates and set back to null only by DisposeWatcher.
		/// </summary>
		ManagementEventWatcher uptimeWMIWatch;
		string m_uptime = "Uptime -- Unknown";
		bool m_isWatching = false;
	}
}
