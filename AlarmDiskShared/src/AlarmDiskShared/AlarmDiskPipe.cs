using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace AlarmDiskShared {
    /// <summary>
    /// Commands the UI sends to the service on the data pipe, as an Int32.
    /// </summary>
    public enum WndSrvcCmd {
        INIT,
        DEVICELIST,
        IGNORE_DEVICE_BY_NAME,
        IGNORE_DEVICE_RESULT,
        FILESYS_WATCH_PATHS,
        REFRESH_PROCESS_LIST,
        GET_NEW_BASELINE,
        RESTART_AD,
        VISTA_UPDATE,
        VISTA_DEMO,
        VISTA_REG,
        GET_USB_DEV_LIST,
        GET_PREVIOUS_ALERT_DATA
    }

    /// <summary>
    /// Sends one serialized object per call over a pipe: an Int32 length, then the object's
    /// bytes. Read takes exactly that much, so whatever follows stays in the stream.
    /// </summary>
    public static class AlarmDiskPipe {
        public static Object Read(Stream stream) {
            int length = BitConverter.ToInt32(ReadBytes(stream, 4), 0);
            if (length < 0)
                throw new InvalidDataException("AlarmDiskPipe: bad length");
            using (MemoryStream ms = new MemoryStream(ReadBytes(stream, length)))
                return new BinaryFormatter().Deserialize(ms);
        }

        public static void Write(Stream stream, Object data) {
            using (MemoryStream ms = new MemoryStream()) {
                new BinaryFormatter().Serialize(ms, data);
                stream.Write(BitConverter.GetBytes((Int32)ms.Length), 0, 4);
                stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                stream.Flush();
            }
        }

        private static byte[] ReadBytes(Stream stream, int count) {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count) {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
