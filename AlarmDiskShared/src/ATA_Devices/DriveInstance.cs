/*
 * Holds one drive's handle and identify data, reports the current maximum LBA from that data
 * beside a caller-set native maximum, and closes the handle through Dispose or the finalizer.
 */
using System;

namespace ATA_Devices
{
    public class DriveInstance : IDisposable
    {
        #region Privates
        public IntPtr pHandle;
        public ATAIdentifyData m_ataIdPkt;
        private Int64 m_nativeMax;
        #endregion

        #region Publics
        public Int64 CurrentMax
        {
            // Read from the identify data on every access, never cached here.
            get { return (m_ataIdPkt.MaxLBA); }
        }
        public Int64 NativeMax
        {
            get { return (m_nativeMax); }
            // Stays 0 until a caller assigns it.
            set { m_nativeMax = value; }
        }
        #endregion

        public DriveInstance()
        {
            this.pHandle = IntPtr.Zero;
            this.m_ataIdPkt = new ATAIdentifyData();           
        }


        #region IDisposable Members

        private bool isDisposed;

        ~DriveInstance()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (isDisposed == false)
                Win32.Kernel32.CloseHandle(this.pHandle);
            // Later Dispose calls skip CloseHandle because of this flag.
            isDisposed = true;
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
