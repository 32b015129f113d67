// Stand-in for the platform's query evaluator of a repository connection.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQueryEvaluate
    {
        /// <summary>The objects that match the query.</summary>
        IList Evaluate(IDataQuery query);

        /// <summary>The objects that match the query among the descendants of the domain's objects.</summary>
        IList EvaluateRestrictedDomain(IDataQuery query, IList restrictedDomain);
    }
}
