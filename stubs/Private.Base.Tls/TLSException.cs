// Stand-in for the platform's TLS layer: thrown when a TLS connection could not be set up (negotiation, certificate); Reason holds the layer's code.
using System;

namespace Zentevik.EvvaVex.Private.Base.Tls
{
    [Serializable]
    public class TLSException : Exception
    {
        private readonly int reason;

        public TLSException(string message, int reason) : base(message) { this.reason = reason; }

        public int Reason { get { return reason; } }
    }
}
