// Stand-in for the platform's service notification: keeps, per service id, the (weakly held) handlers to call when that service is started again.
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Public.Services.Foundation.Access
{
    public static class ServiceNotification
    {
        private static readonly Dictionary<string, List<WeakReference>> reActivatedHandlers = new Dictionary<string, List<WeakReference>>();

        /// <summary>The handler (a ServiceReActivatedEventHandler) is held weakly: the subscriber keeps it alive.</summary>
        public static void SubscribeForServiceReActivated(string serviceId, WeakReference handler)
        {
            lock (reActivatedHandlers)
            {
                List<WeakReference> handlers;
                if (!reActivatedHandlers.TryGetValue(serviceId, out handlers))
                    reActivatedHandlers[serviceId] = handlers = new List<WeakReference>();
                handlers.RemoveAll(h => !h.IsAlive);
                handlers.Add(handler);
            }
        }
    }
}
