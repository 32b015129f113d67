// Stand-in for the platform's TLS layer: thrown when the peer of a TLS connection could not be authenticated; Reason holds the layer's code.
using System;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    [Serializable]
    public class TLSAuthException : Exception
    {
        private readonly int reason;

        public TLSAuthException(string message, int reason) : base(message) { this.reason = reason; }

        public int Reason { get { return reason; } }
    }
}
