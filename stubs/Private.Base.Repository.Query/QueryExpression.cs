// Stand-in for the platform's query expression as its generic query controller evaluates it: a test on one data object.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryExpression : IDataQueryExpression
    {
        private readonly Predicate<IDataObject> test;

        public QueryExpression(Predicate<IDataObject> test)
        {
            this.test = test;
        }

        /// <summary>Whether the object meets the expression.</summary>
        public bool Matches(IDataObject dataObject)
        {
            return test(dataObject);
        }
    }
}
