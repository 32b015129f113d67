using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Keeps query results of the patient/study/series/image levels in a tree, so that lower-level queries and
    /// moves below a known object are answered from it (or, when not cached, from the query evaluator).
    /// </summary>
    public interface IHierarchicalCache
    {
        /// <summary>The factories and the evaluator used for queries that the cache cannot answer.</summary>
        void Init(IDataQueryExpressionFactory expressionFactory, IDataQueryItemsFactory queryItemsFactory, IDataQueryEvaluate dataQueryEvaluate);

        /// <summary>Stores query results of the level below the handle object.</summary>
        void StoreCache(IList ordCollection, IDataObject handleObject, int retrieveLevel, int queryRootModel);

        /// <summary>The patients that match the expression (all for null).</summary>
        IList GetPatients(IDataQueryExpression queryExpression);

        /// <summary>The objects of the level below the handle object, from the cache or a query.</summary>
        IList GetCacheObjectsByKey(IDataObject handleObject, int retrieveLevel, int queryRootModel);
    }
}
