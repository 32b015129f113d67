// Stand-in for the platform's posted-event queue: called back with a listener whose event could not be delivered, so its owner drops it.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Threading
{
    public delegate void RemoveTargetDelegate(object sender, Delegate target);
}
