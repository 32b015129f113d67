/*
 * Wraps an already open socket, plain or TLS, as a byte connection with optional buffering,
 * throttling and an end-of-stream flag. Every constructor goes through ConstructorCommon, which
 * configures the socket and builds an input chain and an output chain of streams. Reads set
 * endOfStream when the stream yields nothing, and ReadBytesExact stops once that flag is set.
 * Close flushes and closes the streams and socket and releases the fields, and the finalizer calls
 * Close as a last resort.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Tls;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    /// <summary>
    /// TCPIPNetworkConnection real implementation.
    /// </summary>

    public class TCPIPNetworkConnection : ITCPIPNetworkConnection
    {
        #region private attributes
        /// <summary>
        /// Outermost output wrapper; when buffering is on it sits above a BufferedStream, so writes
        /// are held until a flush.
        /// </summary>
        private ThrottledStream tcpipOutputStream;
        private ThrottledStream tcpipInputStream;
        /// <summary>
        /// The constructor sets exactly one of socket and tlsSocket and leaves the other null;
        /// TimeoutSeconds and Close pick their branch by testing socket for null.
        /// </summary>
        private Socket socket = null;
        private TLSSocket tlsSocket = null;

        private bool endOfStream;
        /// <summary>
        /// Stays -1 only until ConstructorCommon runs; a value of zero or less leaves that
        /// direction unbuffered.
        /// </summary>
        private int readBufferSize = -1;
        private int writeBufferSize = -1;

        private static Wall myWall = Wall.RootGetWall("TCPIPNetworkConnection");

        /// <summary>
        /// 32768 bytes is 32 KiB; ReadBufferSize also reports this default for an unbuffered
        /// connection.
        /// </summary>
        private static int defaultReadBufferSize = Wall.GetInt(myWall, "readBufferSize", 32768);
        private static int defaultWriteBufferSize = Wall.GetInt(myWall, "writeBufferSize", 32768);
        private static int defaultSocketReceiveBufferSize = Wall.GetInt(myWall, "socketReceiveBufferSize", 131072);
        private static int defaultSocketSendBufferSize = Wall.GetInt(myWall, "socketSendBufferSize", 131072);
        /// <summary>
        /// Applied as the TCP no-delay option on both socket kinds; when true, small writes are not
        /// batched by Nagle's algorithm.
        /// </summary>
        private static Boolean socketNoDelay = Wall.GetBoolean(myWall, "TCP_NODELAY", true);
        #endregion

        #region protected attributes
        /// <summary>
        /// Only stored and returned through SessionID.
        /// </summary>
        protected string sessionStoreID;
        #endregion
        #region public constructor
        /// <summary>
        /// Uses the static defaults for all four buffer sizes.
        /// </summary>
        public TCPIPNetworkConnection(Socket openSocket)
        {
            ConstructorCommon(openSocket, defaultReadBufferSize, defaultWriteBufferSize, defaultSocketReceiveBufferSize, defaultSocketSendBufferSize);
        }

        public TCPIPNetworkConnection(Socket openSocket, int theReadBufferSize, int theWriteBufferSize)
        {
            ConstructorCommon(openSocket, theReadBufferSize, theWriteBufferSize, defaultSocketReceiveBufferSize, defaultSocketSendBufferSize);
        }

        public TCPIPNetworkConnection(Socket openSocket, int theReadBufferSize, int theWriteBufferSize, int socketReceiveBufferSize, int socketSendBufferSize)
        {
            ConstructorCommon(openSocket, theReadBufferSize, theWriteBufferSize, socketReceiveBufferSize, socketSendBufferSize);
        }

        /// <summary>
        /// The socket-level streams are created first and the buffered wrappers stacked on top, so
        /// each field ends up holding the outermost stream.
        /// </summary>
        private void ConstructorCommon(Socket openSocket, int theReadBufferSize, int theWriteBufferSize,
                                       int socketReceiveBufferSize, int socketSendBufferSize)
        {

            readBufferSize = theReadBufferSize;
            writeBufferSize = theWriteBufferSize;
            endOfStream = false;
            // A TLSSocket supplies its own input and output streams; a plain socket is wrapped in
            // NetworkStreams instead.
            if (openSocket is TLSSocket)
            {
                tlsSocket = (TLSSocket)openSocket;
                tlsSocket.TcpNoDelay = socketNoDelay;
                tcpipInputStream = new ThrottledStream(tlsSocket.InputStream);
                tcpipOutputStream = new ThrottledStream(tlsSocket.OutputStream);

                // A size of zero or less leaves the socket's own buffer size unchanged.
                if (socketReceiveBufferSize > 0)
                {
                    tlsSocket.ReceiveBufferSize = socketReceiveBufferSize;
                }
                if (socketSendBufferSize > 0)
                {
                    tlsSocket.SendBufferSize = socketSendBufferSize;
                }

            }
            else
            {
                socket = openSocket;
                socket.NoDelay = socketNoDelay;
                // Two separate NetworkStream objects over the same socket, one per direction, each
                // with its own throttling wrapper.
                tcpipInputStream = new ThrottledStream(new NetworkStream(socket));
                tcpipOutputStream = new ThrottledStream(new NetworkStream(socket));

                if (socketReceiveBufferSize > 0)
                {
                    socket.ReceiveBufferSize = socketReceiveBufferSize;
                }
                if (socketSendBufferSize > 0)
                {
                    socket.SendBufferSize = socketSendBufferSize;
                }
            }

            // wrap in BufferedStream to improve throughput

            if (readBufferSize > 0)
            {
                // The chain becomes ThrottledStream over BufferedStream over ThrottledStream;
                // Throttle, Unthrottle and MaxThrottleDelay later act on the outer wrapper held in
                // the field.
                tcpipInputStream = new ThrottledStream(new BufferedStream(tcpipInputStream, readBufferSize));
            }

            if (writeBufferSize > 0)
            {
                tcpipOutputStream = new ThrottledStream(new BufferedStream(tcpipOutputStream, writeBufferSize));
            }

        }
        #endregion

        #region destructor
        /// <summary>
        /// Finalizers run on the finalizer thread in no set order, so any failure from Close is
        /// swallowed rather than let out of the finalizer.
        /// </summary>
        ~TCPIPNetworkConnection()
        {
            // Try and at least close this connection
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region public methods
        /// <summary>
        /// Converts seconds to milliseconds, e.g. 30 becomes 30000. A plain socket gets only its
        /// receive timeout set; for TLS, SoTimeout is set and a TLSSocketException from it is
        /// ignored.
        /// </summary>
        public virtual int TimeoutSeconds
        {
            set
            {
                if (socket != null)
                {
                    socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, value * 1000);
                }
                else
                {
                    try
                    {
                        tlsSocket.SoTimeout = value * 1000;
                    }
                    catch (TLSSocketException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Null for a TLS connection and after Close; the TLS socket is exposed through TLSSocket.
        /// </summary>
        public virtual Socket Socket
        {
            get
            {
                return socket;
            }
        }

        /// <summary>
        /// Used to get TLS socket
        /// </summary>
        public virtual Socket TLSSocket
        {
            get
            {
                return tlsSocket;
            }
        }

        /// <summary>
        /// Each step has its own try so a failure while flushing or closing one part still lets the
        /// rest close. The fields are nulled afterwards, so a second call only sets the
        /// end-of-stream flag.
        /// </summary>
        public virtual void Close()
        {
            if (socket != null || tlsSocket != null)
            {
                try
                {
                    // Flushing first sends bytes held in the BufferedStream to the socket before
                    // the streams close.
                    tcpipOutputStream.Flush();
                }
                catch (Exception)
                {
                }

                try
                {
                    tcpipOutputStream.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    tcpipInputStream.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    if (socket != null)
                    {
                        socket.Close();
                    }
                    else
                    {
                        tlsSocket.Close();
                    }
                }
                catch (Exception)
                {
                }
                tcpipInputStream = null;
                tcpipOutputStream = null;
                socket = null;
                tlsSocket = null;
            }
            endOfStream = true;
        }

        /// <summary>
        /// IOException is passed on so callers see a broken connection; any other exception from
        /// flushing is dropped.
        /// </summary>
        public virtual void Flush()
        {
            try
            {
                tcpipOutputStream.Flush();
            }
            catch (System.IO.IOException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }

        public virtual void WriteByte(byte b)
        {
            tcpipOutputStream.WriteByte(b);
        }

        /// <summary>
        /// The flush pushes the byte through the write buffer at once instead of leaving it until
        /// the buffer fills.
        /// </summary>
        public virtual void WriteFinalByte(byte b)
        {
            WriteByte(b);
            tcpipOutputStream.Flush();
        }

        /// <summary>
        /// Arguments come in length, offset, array order and are reordered for Stream.Write; a
        /// length of zero or less writes nothing.
        /// </summary>
        public virtual void WriteBytes(int length, int offset, byte[] byteData)
        {
            if (length > 0)
            {
                tcpipOutputStream.Write(byteData, offset, length);
            }
        }

        /// <summary>
        /// Same exception rule as Flush: only IOException reaches the caller.
        /// </summary>
        public virtual void WriteFinalBytes(int length, int offset, byte[] byteData)
        {
            try
            {
                WriteBytes(length, offset, byteData);
                tcpipOutputStream.Flush();
            }
            catch (System.IO.IOException)
            {
                throw;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stream.ReadByte returns -1 at end of stream, which also latches endOfStream; the value
        /// is returned unchanged.
        /// </summary>
        public virtual int ReadByte()
        {
            int b = tcpipInputStream.ReadByte();
            if (b == -1)
            {
                endOfStream = true;
            }
            return b;
        }

        /// <summary>
        /// Makes one Read call, so fewer than count bytes may come back. A result of zero or less
        /// is returned as 0 and marks end of stream; since Stream.Read returns 0 for a count of 0,
        /// a zero count also sets the flag.
        /// </summary>
        public virtual int ReadBytesAvailable(int count, int offset, byte[] buffer)
        {
            int actualRead = 0;
            actualRead = tcpipInputStream.Read(buffer, offset, count);

            if (actualRead <= 0)
            {
                endOfStream = true;
                actualRead = 0;
            }
            return actualRead;
        }

        /// <summary>
        /// Loops until count bytes arrive or the stream ends. Example: count 100 with reads of 60
        /// then 40 returns 100; if the second read returns 0, it returns 60 and EndOfStream is
        /// true. If the flag is already set, it reads nothing and returns 0.
        /// </summary>
        public virtual int ReadBytesExact(int count, int offset, byte[] buffer)
        {
            int totalRead = 0;
            while (totalRead < count && !endOfStream)
            {
                int lastRead = tcpipInputStream.Read(buffer, offset + totalRead, count - totalRead);
                if (lastRead <= 0)
                {
                    endOfStream = true;
                }
                else
                {
                    totalRead += lastRead;
                }
            }
            return totalRead;
        }


        /// <summary>The size of the buffer the socket is read through (the default one when the connection reads unbuffered).</summary>
        public virtual int ReadBufferSize
        {
            get
            {
                // Example: a connection built with read buffer size -1 reports
                // defaultReadBufferSize, 32768 unless configured otherwise.
                return readBufferSize > 0 ? readBufferSize : defaultReadBufferSize;
            }
        }

        public virtual bool EndOfStream
        {
            get { return endOfStream; }
        }

        /// <summary>
        /// Sets the same limit on both outer stream wrappers.
        /// </summary>
        public int MaxThrottleDelay
        {
            set
            {

                tcpipInputStream.MaxThrottleDelay = value;
                tcpipOutputStream.MaxThrottleDelay = value;

            }
        }
        #region ISessionID Member

        public virtual string SessionID
        {
            get
            {
                return sessionStoreID;
            }
            set
            {
                sessionStoreID = value;
            }
        }
        #endregion


        #region IThrottleConnection Members


        /// <summary>
        /// ThrottleType is tested as bit flags, so a value holding both flags throttles both
        /// directions at the same rate.
        /// </summary>
        public virtual void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
            if ((theThrottleType & ThrottleType.IncomingThrottle) ==
                ThrottleType.IncomingThrottle)
            {
                tcpipInputStream.Throttle(theThrottleRateInKbps);
            }
            if ((theThrottleType & ThrottleType.OutgoingThrottle) ==
                ThrottleType.OutgoingThrottle)
            {
                tcpipOutputStream.Throttle(theThrottleRateInKbps);
            }
        }


        /// <summary>
        /// Removes throttling from both directions, whichever were throttled before.
        /// </summary>
        public virtual void Unthrottle()
        {
            tcpipInputStream.Unthrottle();
            tcpipOutputStream.Unthrottle();
        }


        #endregion

        #endregion
    }
}
