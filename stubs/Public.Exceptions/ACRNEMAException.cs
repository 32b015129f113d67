// Stand-in for the platform's ACRNEMAException: an ACR-NEMA media structure could not be decoded.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class ACRNEMAException : Exception
    {
        public ACRNEMAException(string message) : base(message) { }
    }
}
