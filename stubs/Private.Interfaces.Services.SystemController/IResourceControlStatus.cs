// Stand-in for the platform's resource control: the last control action a task took and when.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Services.SystemController
{
    public interface IResourceControlStatus
    {
        string LastResourceControlAction { get; }
        DateTime? LastResourceControlActionTime { get; }
    }
}
