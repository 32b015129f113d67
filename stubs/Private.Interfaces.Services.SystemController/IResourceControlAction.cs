// Stand-in for the platform's resource control: an action (e.g. Throttle, UnThrottle) with its properties, sent to the registered tasks.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.SystemController
{
    public interface IResourceControlAction
    {
        string ActionType { get; }

        /// <summary>The action's properties by name (e.g. "Rate" in kbps for Throttle).</summary>
        IDictionary Properties { get; }
    }
}
