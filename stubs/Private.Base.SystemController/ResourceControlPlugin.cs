// Stand-in for the platform's resource control plug-in (system controller): keeps the tasks registered with it; this machine sends them no control actions.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.Services.SystemController;

namespace Zentevik.EvvaVex.Private.Base.SystemController
{
    public class ResourceControlPlugin : IResourceControlPlugin
    {
        private static readonly List<IResourceUsage> tasks = new List<IResourceUsage>();

        public void Register(IResourceUsage task)
        {
            lock (tasks) if (!tasks.Contains(task)) tasks.Add(task);
        }

        public void Unregister(IResourceUsage task)
        {
            lock (tasks) tasks.Remove(task);
        }

        /// <summary>The tasks registered now.</summary>
        public static IResourceUsage[] RegisteredTasks
        {
            get { lock (tasks) return tasks.ToArray(); }
        }
    }
}
