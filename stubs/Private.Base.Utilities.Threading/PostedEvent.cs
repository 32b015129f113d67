// Stand-in for the platform's posted event: a listener, its arguments and the callback that drops the listener when delivery fails.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Threading
{
    public class PostedEvent
    {
        private readonly Delegate target;
        private readonly object[] args;
        private readonly RemoveTargetDelegate removeTarget;

        public PostedEvent(Delegate target, object[] args, RemoveTargetDelegate removeTarget)
        {
            this.target = target;
            this.args = args;
            this.removeTarget = removeTarget;
        }

        /// <summary>Calls the listener; a listener that throws is handed to the remove callback.</summary>
        internal void Deliver(object queue)
        {
            try
            {
                target.DynamicInvoke(args);
            }
            catch (Exception)
            {
                if (removeTarget != null)
                    removeTarget(queue, target);
            }
        }
    }
}
