// Stand-in for the platform's wrapper of a query's expression: the expression tree built by the expression factory.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query
{
    public interface IQueryExpression
    {
        IDataQueryExpression QueryExpression { get; }

        /// <summary>The tags the expression tests.</summary>
        IList RequestedTags { get; }
    }
}
