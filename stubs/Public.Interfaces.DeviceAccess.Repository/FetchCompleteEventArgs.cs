// Stand-in for the platform's storage-device access: end of an asynchronous fetch, all (index URI, composite URI) pairs fetched.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public class FetchCompleteEventArgs : AsyncCompletedEventArgs
    {
        public FetchCompleteEventArgs(IList<KeyValuePair<string, string>> result, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            Result = result;
        }

        public IList<KeyValuePair<string, string>> Result { get; private set; }
    }
}
