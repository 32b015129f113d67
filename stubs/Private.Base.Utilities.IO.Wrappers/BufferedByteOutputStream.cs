// Stand-in for the platform's buffered byte output stream: collects written bytes and hands them on to the wrapped stream in pieces of at most MaxSend bytes (for instance one P-DATA PDV each).
using System;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO.Wrappers
{
    public class BufferedByteOutputStream : IByteOutputStream
    {
        private byte[] buffer = new byte[16384];
        private int count;
        private int maxSend = 16384;
        private int maxCapacity = 16384;
        private int sendThreshold = 16384;

        /// <summary>The stream the bytes go to.</summary>
        public IByteOutputStream OutputStream { get; set; }

        /// <summary>The transfer syntax of what is written (information for the receiver of the bytes).</summary>
        public string TransferSyntax { get; set; }

        /// <summary>Largest piece handed on in one write.</summary>
        public int MaxSend
        {
            get { return maxSend; }
            set { maxSend = Math.Max(1, value); }
        }

        /// <summary>Most bytes held before they are handed on.</summary>
        public int MaxCapacity
        {
            get { return maxCapacity; }
            set
            {
                maxCapacity = Math.Max(1, value);
                if (buffer.Length < maxCapacity)
                    Array.Resize(ref buffer, maxCapacity);
            }
        }

        /// <summary>Once this many bytes are held, they are handed on.</summary>
        public int SendThreshold
        {
            get { return sendThreshold; }
            set { sendThreshold = Math.Max(1, value); }
        }

        public void WriteByte(byte b)
        {
            WriteBytes(1, 0, new[] { b });
        }

        public void WriteFinalByte(byte b)
        {
            WriteFinalBytes(1, 0, new[] { b });
        }

        public void WriteBytes(int length, int offset, byte[] byteData)
        {
            while (length > 0)
            {
                int n = Math.Min(length, maxCapacity - count);
                Array.Copy(byteData, offset, buffer, count, n);
                count += n;
                offset += n;
                length -= n;
                if (count >= sendThreshold || count >= maxCapacity)
                    Send(false);
            }
        }

        /// <summary>Writes the bytes and hands on everything held, the last piece as the final one.</summary>
        public void WriteFinalBytes(int length, int offset, byte[] byteData)
        {
            WriteBytes(length, offset, byteData);
            Send(true);
        }

        /// <summary>Hands on the held bytes in pieces of at most MaxSend; with final the last piece goes as final (also when empty).</summary>
        private void Send(bool final)
        {
            int start = 0;
            while (count - start > (final ? maxSend : 0))
            {
                int n = Math.Min(maxSend, count - start);
                OutputStream.WriteBytes(n, start, buffer);
                start += n;
            }
            if (final)
                OutputStream.WriteFinalBytes(count - start, start, buffer);
            count = 0;
        }
    }
}
