// Stand-in for the platform's configuration interface: a component that is given (and gives back) its configuration data object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IConfiguration
    {
        IDataObject ConfigurationData { get; set; }
    }
}
