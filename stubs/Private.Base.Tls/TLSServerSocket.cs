// Stand-in for the platform's TLS listener: accepts TCP connections and negotiates TLS (SslStream, server certificate from the certificate store) on each.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    public class TLSServerSocket
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string certificateName;
        private readonly int mode;
        private readonly int cipher;
        private readonly bool allowSelfSigned;

        /// <summary>mode as for TLSSocket: 0 and 1 authenticate the client, 2 and 3 do not.</summary>
        public TLSServerSocket(string certificateName, int mode, int cipher, int port, string ipAddress,
                               bool enableCertificateLookUp, bool allowSelfSignedCertificates, bool checkCertificatePurpose)
        {
            certificate = NativeTLS.LoadCertificate(certificateName);
            if (certificate == null)
                throw new TLSException("A TLS listener needs a certificate", 1);
            this.certificateName = certificateName;
            this.mode = mode;
            this.cipher = cipher;
            allowSelfSigned = allowSelfSignedCertificates;
            IPAddress address = string.IsNullOrEmpty(ipAddress) ? IPAddress.Any : IPAddress.Parse(ipAddress);
            listener = new TcpListener(address, port);
            listener.Start();
        }

        public Socket Accept()
        {
            return new TLSSocket(listener.AcceptSocket(), certificate, certificateName, mode, cipher, allowSelfSigned);
        }

        public void Close()
        {
            listener.Stop();
        }
    }
}
