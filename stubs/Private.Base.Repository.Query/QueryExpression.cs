// Stand-in for the platform's query expression as its generic query controller evaluates it: a test on one data object.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryExpression : IPkgDataQueryExpression
    {
        private readonly Predicate<IDataObject> test;

        public QueryExpression(Predicate<IDataObject> test)
        {
            this.test = test;
        }

        /// <summary>Whether the object meets the expression.</summary>
        public virtual bool Matches(IDataObject dataObject)
        {
            return test(dataObject);
        }

        /// <summary>How the factory that made it makes the same expression with another factory.</summary>
        internal Func<IDataQueryExpressionFactory, IDataQueryExpression> Rebuild { get; set; }

        /// <summary>The same expression built anew with another factory.</summary>
        public virtual IDataQueryExpression Convert(IDataQueryExpressionFactory factory)
        {
            return Rebuild(factory);
        }

        /// <summary>Whether the object meets the expression (a missing attribute fails its test either way).</summary>
        public bool Evaluate(IDataObject dataObject, bool matchMissingAttributes)
        {
            return Matches(dataObject);
        }
    }
}
