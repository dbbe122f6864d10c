using System.ComponentModel;
using System.Windows;

namespace AlarmDisk
{
    public partial class RegisterWindow : Window
    {
        private bool m_closeable;

        public RegisterWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lets the user close the window (About opens it so); the licence gate's window cannot be
        /// closed until a key or the demo is accepted.
        /// </summary>
        public void SetCloseable()
        {
            m_closeable = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !m_closeable;
        }

        private void registerBtn_Click(object sender, RoutedEventArgs e)
        {
            if (keyBox.Text.Length == 0)
                messageText.Text = "Enter a product key.";
            else if (!Activation.Register(keyBox.Text))
                messageText.Text = "The product key was refused.";
            else
                Registered();
        }

        private void demoBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Activation.RegisterDemo())
                Registered();
            else
                messageText.Text = "The demo could not be started.";
        }

        /// <summary>
        /// Opened by the licence gate, the gate is passed again; opened from About, it just closes.
        /// </summary>
        private void Registered()
        {
            if (!m_closeable)
                ((App)Application.Current).Start();
            m_closeable = true;
            Close();
        }
    }
}
