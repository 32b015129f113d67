// Stand-in for the platform's disc-store service fault: the store belongs to another user.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService
{
    public class SecurityException : Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}
