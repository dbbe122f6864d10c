namespace AlarmDisk
{
    using AlarmDiskShared;
    using System;
    using System.Reflection;
    using System.Windows;

    public partial class About : Window
    {
        public string AppVersion
        {
            get
            {
                return this.assembly.GetName().Version.ToString(3);
            }
        }

        public string CompanyName
        {
            get
            {
                return ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(this.assembly, typeof(AssemblyCompanyAttribute))).Company;
            }
        }

        public string Copyright
        {
            get
            {
                return ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(this.assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
            }
        }

        public Visibility RegWarning
        {
            get
            {
                if (this.m_registrationState == RegType.ALMOST_EXPIRED)
                {
                    return Visibility.Visible;
                }

                // Hidden rather than Collapsed, so the warning keeps its layout space while
                // invisible.
                return Visibility.Hidden;
            }
        }

        private Assembly assembly;

        /// <summary>
        /// Field initializers run before the constructor body, so the registration state is read
        /// once per window and RegWarning reports that value.
        /// </summary>
        private RegType m_registrationState = Activation.IsRegistered();

        public About()
        {
            this.assembly = System.Reflection.Assembly.GetExecutingAssembly();
            InitializeComponent();
            label1.Text = "AlarmDisk " + AppVersion + "\n" + CompanyName + "\n" + Copyright;
            regText.Visibility = RegWarning;
            regHyperLink.Inlines.Add("Your licence expires soon. Register AlarmDisk.");
        }

        private void regHyperLink_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

            var regWin = new RegisterWindow();

            regWin.SetCloseable();
            regWin.ShowActivated = true;
            regWin.Show();
        }
    }
}
