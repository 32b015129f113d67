// Stand-in for the platform's cluster bulk allocator: bulk data of pushed objects is allocated by the sink's cluster factory (the contextual one first), so the source reads straight into the sink's storage.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataFactoryFromCluster : IBulkDataFactory
    {
        private readonly IContextualBulkClusterFactory contextualFactory;
        private readonly IBulkClusterFactory factory;
        private readonly string clusterLevelType;

        public BulkDataFactoryFromCluster(IContextualBulkClusterFactory contextualFactory, IBulkClusterFactory factory, string clusterLevelType)
        {
            if (contextualFactory == null && factory == null)
                throw new FailException("BulkDataFactoryFromCluster needs a cluster factory");
            this.contextualFactory = contextualFactory;
            this.factory = factory;
            this.clusterLevelType = clusterLevelType;
        }

        /// <summary>The object type whose objects each get a cluster.</summary>
        public string ClusterLevelType { get { return clusterLevelType; } }

        /// <summary>True when the allocation needs the object's parents (a contextual factory is used).</summary>
        public bool NeedContextHierarchy()
        {
            return contextualFactory != null;
        }

        public IBulkData AllocBulkData(IDataObject dataObject, uint tag, long byteCount)
        {
            return AllocBulkData(new ArrayList { dataObject }, tag, byteCount);
        }

        /// <summary>Bulk data for the attribute of the last object of the context (the objects from the top down to it); the contextual factory gets the whole context.</summary>
        public IBulkData AllocBulkData(IList context, uint tag, long byteCount)
        {
            if (contextualFactory != null)
                return contextualFactory.AllocBulkData(context, tag, byteCount);
            IDataObject current = context != null && context.Count > 0 ? (IDataObject)context[context.Count - 1] : null;
            return factory.AllocBulkData(current, tag, byteCount);
        }

        /// <summary>Ends the current cluster. The factories here allocate each bulk data to its size, so no cluster space is left to give back.</summary>
        public void Truncate()
        {
        }

        /// <summary>Ends the cluster of the object with the ROID (see Truncate()).</summary>
        public void Truncate(string clusterRoid)
        {
        }
    }
}
