// Stand-in for the platform's generic query controller: hands a query without a domain to a connection that evaluates queries (its expression converted to the connection's factory); walks the domain, or the hierarchy from the root of a connection that cannot evaluate (or when told to evaluate itself); gives the connection's dictionary.
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryController : IGetDataQueryExpressionFactory, IDataQueryEvaluate, IDataQueryItemsFactory, IAsynchronousDataQueryEvaluate, IGetDataDictionary
    {
        private IDataRepositoryConnection connection;
        private readonly QueryExpressionFactory expressionFactory = new QueryExpressionFactory();
        private IList queryResult;

        /// <summary>The dictionary of the connection's objects (its DICOM dictionary, else its own dictionary, else the standard one).</summary>
        protected IDataDictionary dictionary;

        /// <summary>The factory of the expressions the connection itself evaluates.</summary>
        protected IDataQueryExpressionFactory nativeQueryExpressionFactory;

        /// <summary>1 while an evaluation runs, 0 when none does (or it was given up).</summary>
        protected int status;

        private bool evaluateItself;

        public void Init(IDataRepositoryConnection connection)
        {
            this.connection = connection;
            evaluateItself = false;
            IDICOMGetDataDictionary dictionaryHolder = connection as IDICOMGetDataDictionary;
            IGetDataDictionary ownDictionary = connection as IGetDataDictionary;
            dictionary = dictionaryHolder != null && dictionaryHolder.DICOMDictionary != null ? dictionaryHolder.DICOMDictionary
                : ownDictionary != null && ownDictionary.Dictionary != null ? ownDictionary.Dictionary : DAIDictionaryUtil.DICOMDictionary;
            IGetDataQueryExpressionFactory factoryHolder = connection as IGetDataQueryExpressionFactory;
            nativeQueryExpressionFactory = factoryHolder != null && factoryHolder.DataQueryExpressionFactory != null ? factoryHolder.DataQueryExpressionFactory : expressionFactory;
        }

        /// <summary>As Init(connection); evaluateItself tells that the controller evaluates the queries by walking the connection's hierarchy, the only way this stand-in has.</summary>
        public void Init(IDataRepositoryConnection connection, bool evaluateItself)
        {
            Init(connection);
            this.evaluateItself = evaluateItself;
        }

        /// <summary>The dictionary of the connection's objects, which the queries it evaluates name.</summary>
        public IDataDictionary Dictionary
        {
            get { return dictionary; }
        }

        public string DataDictionaryIdIssuer { get { return null; } }
        public string DataDictionaryIdModality { get { return null; } }
        public string DataDictionaryIdVersion { get { return null; } }

        public IDataQuery CreateDataQuery()
        {
            return new DataQuery();
        }

        public IDataSortAttribute CreateDataSortAttribute()
        {
            return new DataSortAttribute();
        }

        public virtual IDataQueryExpressionFactory DataQueryExpressionFactory
        {
            get { return expressionFactory; }
        }

        /// <summary>The objects of the query's type below the connection's root (or below the domain InitEvaluate gives) that meet its expression, as GetQueryResult makes them; null when there are none.</summary>
        public IList Evaluate(IDataQuery query)
        {
            return EvaluateRestrictedDomain(query, null);
        }

        /// <summary>As Evaluate, among the domain's objects and their descendants.</summary>
        public IList EvaluateRestrictedDomain(IDataQuery query, IList restrictedDomain)
        {
            lock (this)
            {
                status = 1;
                try
                {
                    IList domain = InitEvaluate(query, restrictedDomain);
                    IList found = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.CreateIOrderedCollection();
                    // A domain is searched by walking it: its objects themselves may be what the query asks for.
                    IDataQueryEvaluate evaluating = evaluateItself || domain != null ? null : connection as IDataQueryEvaluate;
                    if (evaluating != null)
                    {
                        QueryExpression expression = query.Expression as QueryExpression;
                        IDataQuery nativeQuery = new DataQuery(query.ObjectType, expression != null ? expression.Convert(nativeQueryExpressionFactory) : query.Expression);
                        IList results = evaluating.Evaluate(nativeQuery);
                        if (results != null)
                            foreach (object each in results) found.Add(each);
                    }
                    else if (domain == null)
                        Collect(connection.Root, query, found);
                    else
                        foreach (object domainObject in domain)
                            Collect(domainObject as IHierarchicalDataObject, query, found);
                    queryResult = found;
                    IList result = GetQueryResult();
                    return result == null || result.Count == 0 ? null : result;
                }
                finally
                {
                    ClearEvaluate();
                    status = 0;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>Prepares an evaluation; gives the domain to search, null for the whole connection.</summary>
        protected virtual IList InitEvaluate(IDataQuery query, IList domain)
        {
            return domain;
        }

        /// <summary>The objects the last evaluation found, in the order found.</summary>
        protected virtual IList GetQueryResult()
        {
            return queryResult;
        }

        /// <summary>Drops what the last evaluation kept.</summary>
        protected virtual void ClearEvaluate()
        {
            queryResult = null;
        }

        /// <summary>Waits (holding this controller's lock) until the running evaluation ends.</summary>
        protected virtual void WaitForCancel()
        {
            while (status != 0)
                Monitor.Wait(this);
        }

        /// <summary>The children of the domain of the given type (all of them when the type is null).</summary>
        protected virtual IList GetChildren(string childrenType, IHierarchicalDataObject domain)
        {
            IList children = domain.Children;
            if (childrenType == null || children == null) return children;
            ArrayList typed = new ArrayList();
            foreach (object child in children)
                if (child is IDataObject && childrenType.Equals(GetObjectType((IDataObject)child))) typed.Add(child);
            return typed;
        }

        /// <summary>The object type a native object is taken for.</summary>
        protected virtual string GetObjectType(IDataObject nativeObject)
        {
            return nativeObject.Type;
        }

        /// <summary>The object itself or its nearest ancestor of the given type; null when none is.</summary>
        protected virtual IHierarchicalDataObject FindObjectTypeInHierarchy(IHierarchicalDataObject hierarchObj, string queryObjectType)
        {
            return DAIUtil.FindObjectTypeInHierarchy(hierarchObj, queryObjectType);
        }

        private void Collect(IHierarchicalDataObject node, IDataQuery query, IList found)
        {
            if (node == null) return;
            IDataObject dataObject = node as IDataObject;
            if (dataObject != null && (dataObject.IsKindOfType(query.ObjectType) || query.ObjectType.Equals(GetObjectType(dataObject))))
            {
                if (query.Expression == null || ((QueryExpression)query.Expression).Matches(dataObject)) found.Add(dataObject);
                return;
            }
            IList children = GetChildren(null, node);
            if (children != null)
                foreach (object child in children)
                    Collect(child as IHierarchicalDataObject, query, found);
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

    }
}
