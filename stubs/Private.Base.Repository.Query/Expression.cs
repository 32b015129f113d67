// Stand-in for the platform's query expression as a query carries it: the evaluable expression inside, and the tags it asks about.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class Expression : QueryExpression, IQueryExpression
    {
        public Expression(IPkgDataQueryExpression dataQueryExpression, IList requestedTags) : base(null)
        {
            DataQueryExpression = dataQueryExpression;
            RequestedTags = requestedTags ?? new ArrayList();
        }

        /// <summary>The evaluable expression; a controller may replace it by a narrower one.</summary>
        public IPkgDataQueryExpression DataQueryExpression { get; set; }

        public IDataQueryExpression QueryExpression { get { return DataQueryExpression; } }

        /// <summary>The tags the expression tests, each once (boxed uint).</summary>
        public IList RequestedTags { get; private set; }

        public override IDataQueryExpression Convert(IDataQueryExpressionFactory factory)
        {
            return DataQueryExpression == null ? factory.AlwaysTrue() : DataQueryExpression.Convert(factory);
        }

        public override bool Matches(IDataObject dataObject)
        {
            return DataQueryExpression == null || DataQueryExpression.Evaluate(dataObject, false);
        }
    }
}
