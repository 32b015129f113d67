// Stand-in for the platform's data-item factory helpers: new data items come from the caller's broker context, by interface-name alias.
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DataItemsFactoryUtil
    {
        /// <summary>A new instance of the "IHierarchicalDataObject" alias of the broker's context.</summary>
        public static IHierarchicalDataObject CreateIHierarchicalDataObject(Broker broker)
        {
            return (IHierarchicalDataObject)broker.CreateInstance("IHierarchicalDataObject");
        }

        /// <summary>A new instance of the "IBulkData" alias of the broker's context.</summary>
        public static IBulkData CreateIBulkData(Broker broker)
        {
            return (IBulkData)broker.CreateInstance("IBulkData");
        }
    }
}
