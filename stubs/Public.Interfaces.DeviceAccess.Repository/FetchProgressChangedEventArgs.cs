// Stand-in for the platform's storage-device access: progress of an asynchronous fetch, the (index URI, composite URI) pairs fetched since the previous report.
using System.Collections.Generic;
using System.ComponentModel;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public class FetchProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public FetchProgressChangedEventArgs(int progressPercentage, IList<KeyValuePair<string, string>> urisSincePreviousCall, object userState)
            : base(progressPercentage, userState)
        {
            UrisSincePreviousCall = urisSincePreviousCall;
        }

        public IList<KeyValuePair<string, string>> UrisSincePreviousCall { get; private set; }
    }
}
