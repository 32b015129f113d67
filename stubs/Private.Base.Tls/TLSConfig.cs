// Stand-in for the platform's TLS environment settings: where certificates are found.
namespace Zentevik.EvvaVex.Private.Base.Tls
{
    public class TLSConfig
    {
        /// <summary>1: the certificate name is a PKCS#12 file (absolute, or under CertificateStorePath).</summary>
        public int CertificateStore { get; set; }

        public string CertificateStorePath { get; set; }
    }
}
