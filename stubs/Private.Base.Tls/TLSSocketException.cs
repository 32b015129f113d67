// Stand-in for the platform's TLS layer: thrown when the socket under a TLS connection failed; Reason holds the layer's code.
using System;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    [Serializable]
    public class TLSSocketException : Exception
    {
        private readonly int reason;

        public TLSSocketException(string message, int reason) : base(message) { this.reason = reason; }

        public int Reason { get { return reason; } }
    }
}
