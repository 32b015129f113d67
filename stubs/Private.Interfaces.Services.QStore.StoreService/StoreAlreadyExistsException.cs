// Stand-in for the platform's disc-store service fault: a store of that storage id is there already (another export runs).
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService
{
    public class StoreAlreadyExistsException : Exception
    {
        public StoreAlreadyExistsException(string message) : base(message) { }
    }
}
