using System.IO;
using System.Windows;
using AlarmDiskShared;

namespace AlarmDisk
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // AlertWatch and FileSysWatch keep their data files here.
            Directory.CreateDirectory(ADDefines.COMMON_APPDATA);
            Start();
        }

        /// <summary>
        /// The licence gate: an active or almost expired licence opens the main window, anything
        /// else the registration window, which cannot be closed.
        /// </summary>
        public void Start()
        {
            RegType reg = Activation.IsRegistered();
            if (reg == RegType.ACTIVE || reg == RegType.ALMOST_EXPIRED)
            {
                // Set explicitly: IsRegistered may have shown About first, and the drive list's
                // converter takes its Ignore handler from Application.MainWindow.
                MainWindow = new MainWindow();
                MainWindow.Show();
            }
            else
                new RegisterWindow().Show();
        }
    }
}
