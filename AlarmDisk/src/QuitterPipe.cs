/*
 * Listens on an inbound named pipe for a stop request and shuts the application down on the UI
 * thread when the expected string arrives. Start creates the server and begins an asynchronous
 * wait; ConnectionMade handles each client and re-arms the wait.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using AlarmDiskShared;

namespace AlarmDisk
{
    public class QuitterPipe
    {
        public delegate void ExitAppDel();
        public ExitAppDel ExitApp;

        private NamedPipeServerStream m_quitter;
        private System.Windows.Threading.Dispatcher m_dispatcher;

        public QuitterPipe(ExitAppDel del, System.Windows.Threading.Dispatcher dispatcher)
        {
            ExitApp = del;
            m_dispatcher = dispatcher;
            Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread when a client connects. Any other message disconnects the
        /// client and waits again on the same pipe; any exception rebuilds the pipe through Start.
        /// </summary>
        private void ConnectionMade(IAsyncResult result)
        {
            try
            {
                m_quitter.EndWaitForConnection(result);
                Object msg = AlarmDiskPipe.Read(m_quitter);
                if (msg is string && ((string)msg) == ADDefines.STRING_TO_STOP_UI)
                {
                    m_quitter.Dispose();
                    // ExitApp is queued to the dispatcher because this callback does not run on
                    // the UI thread.
                    m_dispatcher.BeginInvoke(ExitApp);
                }
                else
                {
                    m_quitter.Disconnect();
                    m_quitter.BeginWaitForConnection(ConnectionMade, m_quitter);
                }
            }
            catch
            {
                Start();
            }
        }

        private void Start()
        {
            try
            {
                // The old server is disposed first, because the pipe allows only one instance of
                // its name.
                if (m_quitter != null)
                    m_quitter.Dispose();
                m_quitter = new NamedPipeServerStream(ADDefines.QUITTERS_PIPE_STREAM, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                m_quitter.BeginWaitForConnection(ConnectionMade, m_quitter);
            }
            catch { }
        }
    }
}
