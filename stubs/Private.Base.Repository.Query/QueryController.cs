// Stand-in for the platform's generic query controller: evaluates queries on a connection that cannot, by walking its hierarchy from the root.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryController : IGetDataQueryExpressionFactory, IDataQueryEvaluate, IDataQueryItemsFactory
    {
        private IDataRepositoryConnection connection;
        private readonly QueryExpressionFactory expressionFactory = new QueryExpressionFactory();

        public void Init(IDataRepositoryConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>As Init(connection); evaluateItself tells that the controller evaluates the queries by walking the connection's hierarchy, the only way this stand-in has.</summary>
        public void Init(IDataRepositoryConnection connection, bool evaluateItself)
        {
            Init(connection);
        }

        public IDataQuery CreateDataQuery()
        {
            return new DataQuery();
        }

        public IDataSortAttribute CreateDataSortAttribute()
        {
            return new DataSortAttribute();
        }

        public IDataQueryExpressionFactory DataQueryExpressionFactory
        {
            get { return expressionFactory; }
        }

        /// <summary>The objects of the query's type below the connection's root that meet its expression; null when none does.</summary>
        public IList Evaluate(IDataQuery query)
        {
            ArrayList found = new ArrayList();
            Collect(connection.Root, query, found);
            return found.Count == 0 ? null : found;
        }

        /// <summary>As Evaluate, among the domain's objects and their descendants.</summary>
        public IList EvaluateRestrictedDomain(IDataQuery query, IList restrictedDomain)
        {
            ArrayList found = new ArrayList();
            foreach (object domainObject in restrictedDomain)
                Collect(domainObject as IHierarchicalDataObject, query, found);
            return found.Count == 0 ? null : found;
        }

        private static void Collect(IHierarchicalDataObject node, IDataQuery query, IList found)
        {
            if (node == null) return;
            IDataObject dataObject = node as IDataObject;
            if (dataObject != null && dataObject.IsKindOfType(query.ObjectType))
            {
                if (query.Expression == null || ((QueryExpression)query.Expression).Matches(dataObject)) found.Add(dataObject);
                return;
            }
            IList children = node.Children;
            if (children != null)
                foreach (object child in children)
                    Collect(child as IHierarchicalDataObject, query, found);
        }
    }
}
