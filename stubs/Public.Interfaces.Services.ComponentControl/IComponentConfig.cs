// Stand-in for the platform's component control service: a component that reports its name, version and configuration details.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl
{
    public interface IComponentConfig
    {
        string Name { get; }

        /// <summary>The component's version, 0 when not relevant.</summary>
        ulong Version { get; }

        /// <summary>The component's configuration details, added to the container given.</summary>
        IDataObject GetDetails(IDataObject details);
    }
}
