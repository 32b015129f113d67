// Stand-in for the platform's generic query controller: evaluates queries on a connection that cannot, by walking its hierarchy from the root.
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryController : IGetDataQueryExpressionFactory, IDataQueryEvaluate, IDataQueryItemsFactory, IAsynchronousDataQueryEvaluate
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

        private readonly object asyncLock = new object();
        private IList asyncResults;
        private bool asyncDone = true;

        /// <summary>Evaluates the query on a thread; GetTimedOutQueryResult gives its results.</summary>
        public void StartEvaluate(IDataQuery dataQuery)
        {
            StartAsync(delegate { return Evaluate(dataQuery); });
        }

        public void StartEvaluateRestrictedDomain(IDataQuery dataQuery, IList domain)
        {
            StartAsync(delegate { return EvaluateRestrictedDomain(dataQuery, domain); });
        }

        /// <summary>Drops results not yet fetched and ends the query.</summary>
        public void StopEvaluate()
        {
            lock (asyncLock) { asyncResults = null; asyncDone = true; Monitor.PulseAll(asyncLock); }
        }

        public bool GetTimedOutQueryResult(int milliseconds, out IList resultsSincePreviousCall)
        {
            lock (asyncLock)
            {
                if (!asyncDone) Monitor.Wait(asyncLock, milliseconds);
                resultsSincePreviousCall = asyncResults == null ? new ArrayList() : asyncResults;
                asyncResults = null;
                return asyncDone;
            }
        }

        private void StartAsync(System.Func<IList> evaluate)
        {
            lock (asyncLock) { asyncResults = null; asyncDone = false; }
            new Thread(delegate()
            {
                IList found = null;
                try { found = evaluate(); }
                finally
                {
                    lock (asyncLock) { if (!asyncDone) asyncResults = found; asyncDone = true; Monitor.PulseAll(asyncLock); }
                }
            }) { IsBackground = true }.Start();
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
