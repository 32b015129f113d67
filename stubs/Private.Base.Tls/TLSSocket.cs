// Stand-in for the platform's TLS socket: a TCP socket whose byte streams run through an SslStream (TLS 1.2) with the configured certificate and checks.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    public class TLSSocket : Socket
    {
        /// <summary>The accepted socket on the server side; the socket itself on the client side.</summary>
        private readonly Socket inner;
        private SslStream ssl;
        private string peerCertName;
        private readonly bool allowSelfSigned;
        private readonly bool checkHostName;
        private readonly string certificateName;
        private readonly int mode;
        private readonly int cipher;

        /// <summary>
        /// Connects to ipAddress:port and negotiates TLS as client. mode: 0 authenticate and
        /// encrypt, 1 authenticate only, 2 encrypt only, 3 neither (the peer certificate is then
        /// not checked). certificateName: the client certificate, or none.
        /// </summary>
        public TLSSocket(string certificateName, int mode, int cipher, string ipAddress, int port, int negotiationTimeout,
                         bool checkHostName, bool enableCertificateLookUp, bool allowSelfSignedCertificates, bool checkCertificatePurpose)
            : base(IPAddress.Parse(ipAddress).AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            this.certificateName = certificateName;
            this.mode = mode;
            this.cipher = cipher;
            this.allowSelfSigned = allowSelfSignedCertificates || mode >= 2;
            this.checkHostName = checkHostName;
            try
            {
                Connect(IPAddress.Parse(ipAddress), port);
            }
            catch (SocketException e)
            {
                throw new TLSSocketException(e.Message, (int)e.SocketErrorCode);
            }
            ssl = new SslStream(new NetworkStream(this, false), false, Validate);
            ssl.ReadTimeout = negotiationTimeout;
            X509CertificateCollection certs = new X509CertificateCollection();
            X509Certificate2 cert = enableCertificateLookUp ? NativeTLS.LoadCertificate(certificateName) : null;
            if (cert != null)
                certs.Add(cert);
            try
            {
                ssl.AuthenticateAsClient(ipAddress, certs, SslProtocols.Tls12, false);
            }
            catch (AuthenticationException e)
            {
                throw new TLSAuthException(e.Message, 2);
            }
            catch (IOException e)
            {
                throw new TLSException(e.Message, 3);
            }
            ssl.ReadTimeout = Timeout.Infinite;
            peerCertName = ssl.RemoteCertificate != null ? ssl.RemoteCertificate.Subject : null;
        }

        /// <summary>Server side: negotiates TLS as server on an accepted socket.</summary>
        internal TLSSocket(Socket accepted, X509Certificate2 certificate, string certificateName, int mode, int cipher, bool allowSelfSignedCertificates)
            : base(accepted.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            bool requireClientCertificate = mode <= 1;
            this.certificateName = certificateName;
            this.mode = mode;
            this.cipher = cipher;
            inner = accepted;
            allowSelfSigned = allowSelfSignedCertificates || !requireClientCertificate;
            ssl = new SslStream(new NetworkStream(accepted, false), false, Validate);
            try
            {
                ssl.AuthenticateAsServer(certificate, requireClientCertificate, SslProtocols.Tls12, false);
            }
            catch (AuthenticationException e)
            {
                accepted.Close();
                throw new TLSAuthException(e.Message, 2);
            }
            peerCertName = ssl.RemoteCertificate != null ? ssl.RemoteCertificate.Subject : null;
        }

        private static class Timeout
        {
            public const int Infinite = -1;
        }

        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;
            if (!checkHostName)
                errors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
            if (allowSelfSigned)
                errors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
            if (certificate == null && allowSelfSigned)
                errors &= ~SslPolicyErrors.RemoteCertificateNotAvailable;
            return errors == SslPolicyErrors.None;
        }

        private Socket Net
        {
            get { return inner ?? this; }
        }

        public Stream InputStream
        {
            get { return ssl; }
        }

        public Stream OutputStream
        {
            get { return ssl; }
        }

        public string PeerCertName
        {
            get { return peerCertName; }
        }

        /// <summary>The peer's IP address.</summary>
        public string PeerAddress
        {
            get { return ((IPEndPoint)Net.RemoteEndPoint).Address.ToString(); }
        }

        /// <summary>The name of this side's certificate.</summary>
        public string GetCertificate()
        {
            return certificateName;
        }

        /// <summary>0 authenticate and encrypt, 1 authenticate only, 2 encrypt only, 3 neither.</summary>
        public int GetMode()
        {
            return mode;
        }

        public int GetCipherAlgorithm()
        {
            return cipher;
        }

        public bool TcpNoDelay
        {
            get { return Net.NoDelay; }
            set { Net.NoDelay = value; }
        }

        public new int ReceiveBufferSize
        {
            get { return Net.ReceiveBufferSize; }
            set { Net.ReceiveBufferSize = value; }
        }

        public new int SendBufferSize
        {
            get { return Net.SendBufferSize; }
            set { Net.SendBufferSize = value; }
        }

        /// <summary>Receive timeout in milliseconds.</summary>
        public int SoTimeout
        {
            set
            {
                if (ssl == null)
                    throw new TLSSocketException("TLS socket is closed", 1);
                ssl.ReadTimeout = value <= 0 ? Timeout.Infinite : value;
            }
        }

        public new void Close()
        {
            if (ssl != null)
            {
                try { ssl.Close(); } catch (Exception) { }
                ssl = null;
            }
            if (inner != null)
                inner.Close();
            base.Close();
        }
    }
}
