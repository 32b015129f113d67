// Stand-in for the platform's asynchronous query evaluator: a query started once, its results fetched in parts.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IAsynchronousDataQueryEvaluate
    {
        void StartEvaluate(IDataQuery dataQuery);

        void StartEvaluateRestrictedDomain(IDataQuery dataQuery, IList domain);

        void StopEvaluate();

        /// <summary>Waits up to milliseconds for results; gives those found since the previous call and whether the query has ended.</summary>
        bool GetTimedOutQueryResult(int milliseconds, out IList resultsSincePreviousCall);
    }
}
