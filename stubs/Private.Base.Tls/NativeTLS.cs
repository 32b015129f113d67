// Stand-in for the platform's TLS environment: keeps the certificate settings and loads the named certificates.
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    public static class NativeTLS
    {
        private static TLSConfig config = new TLSConfig();

        /// <summary>Writes the host name of the address (of the address family) into result, at most capacity characters; the address itself when no name resolves.</summary>
        public static void tls_native_gethostnamefromip(string ipAddress, int capacity, int addressFamily, System.Text.StringBuilder result)
        {
            string name;
            try { name = System.Net.Dns.GetHostEntry(System.Net.IPAddress.Parse(ipAddress)).HostName; }
            catch (System.Net.Sockets.SocketException) { name = ipAddress; }
            result.Length = 0;
            result.Append(name.Length > capacity ? name.Substring(0, capacity) : name);
        }

        public static void TlsInit(TLSConfig theConfig)
        {
            config = theConfig ?? new TLSConfig();
        }

        /// <summary>The certificate of a name: a PKCS#12 file, looked up under the store path when relative; null for none.</summary>
        public static X509Certificate2 LoadCertificate(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string file = name;
            if (!Path.IsPathRooted(file) && config.CertificateStorePath != null)
                file = Path.Combine(config.CertificateStorePath, name);
            if (!File.Exists(file))
                throw new TLSException("Certificate '" + name + "' not found (" + file + ")", 1);
            return new X509Certificate2(file, "", X509KeyStorageFlags.Exportable);
        }
    }
}
