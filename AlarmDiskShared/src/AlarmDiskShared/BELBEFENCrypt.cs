using System;
using System.IO;
using System.Text;

namespace AlarmDiskShared {
    /// <summary>
    /// The record file format of the alert and log files. Each record is an Int32 length of the
    /// encoded text, an Int32 encode type, then the encoded text. A record whose encode type lies
    /// outside MINIMUMENCODETYPE..MAXENCODETYPE (exclusive) is invalid and skipped by the reader;
    /// zeroing the byte at start + 4 marks a record so.
    /// </summary>
    internal static class BELBEFENCrypt {
        /// <summary>
        /// SIZESEEDEDENCODING: each byte is XORed with the next value of a generator seeded by the
        /// record's size, whose values run from 0 to RAND_MAX_AD. Applying it twice gives the input.
        /// </summary>
        public static void SizeSeeded(byte[] data) {
            uint seed = (uint)data.Length;
            for (int i = 0; i < data.Length; i++) {
                seed = seed * 214013u + 2531011u;
                data[i] ^= (byte)((seed >> 16) & ADDefines.RAND_MAX_AD);
            }
        }
    }

    public class BELBEFENCryptWriter : IDisposable {
        public Stream BaseStream { get; private set; }

        public BELBEFENCryptWriter(Stream stream) {
            BaseStream = stream;
        }

        public void WriteLine(string text) {
            byte[] data = Encoding.UTF8.GetBytes(text);
            BELBEFENCrypt.SizeSeeded(data);
            BaseStream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            BaseStream.Write(BitConverter.GetBytes(ADDefines.SIZESEEDEDENCODING), 0, 4);
            BaseStream.Write(data, 0, data.Length);
            BaseStream.Flush();
        }

        public void Dispose() {
            BaseStream.Dispose();
        }
    }

    public class BELBEFENCryptReader : IDisposable {
        private Stream m_stream;

        public BELBEFENCryptReader(Stream stream) {
            m_stream = stream;
        }

        /// <summary>
        /// Returns the text of the next valid record and where that record starts, or null at the
        /// end of the stream or at a record cut short.
        /// </summary>
        public string ReadLine(out long recordStart) {
            byte[] header = new byte[8];
            while (true) {
                recordStart = m_stream.Position;
                if (!ReadAll(header))
                    return null;
                int length = BitConverter.ToInt32(header, 0);
                int type = BitConverter.ToInt32(header, 4);
                if (length < 0 || length > m_stream.Length - m_stream.Position)
                    return null;
                byte[] data = new byte[length];
                if (!ReadAll(data))
                    return null;
                if (type < ADDefines.MINIMUMENCODETYPE || type >= ADDefines.MAXENCODETYPE)
                    continue;
                BELBEFENCrypt.SizeSeeded(data);
                return Encoding.UTF8.GetString(data);
            }
        }

        private bool ReadAll(byte[] buffer) {
            int read = 0;
            while (read < buffer.Length) {
                int n = m_stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        public void Dispose() {
            m_stream.Dispose();
        }
    }
}
