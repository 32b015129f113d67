namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Zentevik.EvvaVex.Private.Base.Repository.Query;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
    using Zentevik.EvvaVex.Private.Interfaces.RQL;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

    /// <summary>
    /// this class is supports composite objects to perform DataQuery
    /// </summary>
    internal class CompositeFilterHelper : IDataQueryItemsFactory
    {
        /// <summary>
        /// Captures the letters after the first "from". Because of the greedy prefix, the last
        /// "from" in the statement wins, and the match is case-insensitive.
        /// </summary>
        private static readonly string pattern = ".*\\s+from\\s+([A-Z]*).*";

        private static Regex regExpression = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private IRQL rqlObj;

        private Dictionary<string, Dictionary<string, IPkgDataQueryExpression>> objectTypeToExpressionList;

        private QueryExpressionFactory queryExpFactory;

        private IDataDictionary piimDictionary;

        /// <summary>
        /// Constructor
        /// </summary>
        public CompositeFilterHelper()
        {
            // Compiled query expressions are cached per object type and per exact criterion text.
            // The cache is never pruned, and plain Dictionary instances are not synchronized for
            // concurrent use.
            this.rqlObj = (IRQL)Broker.CreateInstance("IRQL", null);
            this.queryExpFactory = new QueryExpressionFactory();
            this.objectTypeToExpressionList = new Dictionary<string, Dictionary<string, IPkgDataQueryExpression>>(10);
            this.piimDictionary = DAIDictionaryUtil.PIIMDictionary;
        }

        /// <summary>
        /// This API determines whether a given composite object matches the criterion using DQL query.
        /// The match process also consider whether or not the object is derived from object type given in criterion
        /// </summary>
        /// <param name="criterion">SQL expression for this object.</param>
        /// <param name="composite">The object under evaluation</param>
        /// <returns>true, of the object matches the criterion</returns>
        public bool IsMatch(string criterion, IDataObject composite)
        {
            IPkgDataQueryExpression expCallback = null;
            // Backticks are turned into double quotes before the text is parsed and before it is
            // used as a cache key.
            criterion = criterion.Replace("`", "\"");
            string objectType = this.GetObjectTypeFromSQLStatement(criterion);
            if (string.IsNullOrEmpty(objectType))
            {
                throw new FailException("No object type mentioned in query statement");
            }

            // A type that maps to SOP classes must match the composite's class or one of its
            // supertypes. Otherwise the match fails before any query is evaluated.
            if (this.IsLeafLevelQuery(objectType) && !this.IsOfPIIMType(objectType, composite))
            {
                return false;
            }

            ////Check if a query expression for the object type is present in queryExpList
            if (!this.objectTypeToExpressionList.TryGetValue(objectType, out Dictionary<string, IPkgDataQueryExpression> queryExpList))
            {
                queryExpList = new Dictionary<string, IPkgDataQueryExpression>(3);
                this.objectTypeToExpressionList.Add(objectType, queryExpList);
            }

            if (!queryExpList.TryGetValue(criterion, out expCallback))
            {
                IDataQuery query = this.rqlObj.Parse(this, this.queryExpFactory, null, this.piimDictionary, criterion);
                expCallback = ((IQueryExpression)query.Expression).QueryExpression as IPkgDataQueryExpression;
                queryExpList.Add(criterion, expCallback);
            }

            return expCallback.Evaluate(composite, true);
        }

        /// <param name="objectType">Object type</param>
        /// <returns>true if the object type maps to one or more SOP classes</returns>
        private bool IsLeafLevelQuery(string objectType)
        {
            var sopUids = ((ISopTypeMapping)this.piimDictionary).DataObjectTypeToSopClassUID(objectType);
            if (sopUids == null || sopUids.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <param name="objectType">Object type</param>
        /// <param name="inObject">Dicom object</param>
        /// <returns>true, if object is of piim type</returns>
        private bool IsOfPIIMType(string objectType, IDataObject inObject)
        {
            var sopClassUid = DAIUtil.GetStringValue(inObject, 0x00080016u); // SOP Class UID
            var type = ((ISopTypeMapping)this.piimDictionary).SopClassUIDToDataObjectType(sopClassUid);

            // Walks the type hierarchy through Super. A match on an ancestor type counts as a
            // match.
            for (var definition = this.piimDictionary.GetObjectTypeDefinition(type); definition != null; definition = definition.Super)
            {
                if (definition.Name.Equals(objectType, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <param name="sqlExpression">The core object datquery expression</param>
        /// <returns>The object type mentioned in the expression</returns>
        private string GetObjectTypeFromSQLStatement(string sqlExpression)
        {
            Match rexMatch = regExpression.Match(sqlExpression);
            if (rexMatch.Success)
            {
                return rexMatch.Groups[1].Value;
            }

            return null;
        }

        /// <summary>
        /// <see cref="Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query.IDataQueryItemsFactory.CreateDataQuery"/>
        /// </summary>
        public virtual IDataQuery CreateDataQuery()
        {
            return (IDataQuery)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DEFAULT").CreateInstance("IDataQuery");
        }

        /// <summary>
        /// <see cref="Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query.IDataQueryItemsFactory.CreateDataSortAttribute"/>
        /// </summary>
        public virtual IDataSortAttribute CreateDataSortAttribute()
        {
            return (IDataSortAttribute)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker("DEFAULT").CreateInstance("IDataSortAttribute");
        }
    }
}
