using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The query SCP side of a PIIM network connection: the C-FIND request that came on the association as data
    /// queries, and the way back of its responses.
    /// </summary>
    public interface IQuerySCP
    {
        /// <summary>The data queries the pending find request asks, built with the factories given; domain gets the objects they are restricted to (null for none).</summary>
        IList GetDataQuery(IDataQueryExpressionFactory theQueryExpressionFactory, IDataQueryItemsFactory dataQueryItemsFactory,
            IDataQueryEvaluate dataQueryEvaluate, bool doSuppressMetaAttributesForQuery, out IList domain);

        /// <summary>Sends the results as pending responses (the final one when the list is null or empty); false when the requester cancelled.</summary>
        bool SendQueryResponse(IList queryResponse);

        /// <summary>Marks the pending query as cancelled by the requester.</summary>
        void CancelQuery();

        /// <summary>Whether the results must still be matched against a list of values of some attributes.</summary>
        bool IsMultipleValueMatchingNeeded { get; }

        /// <summary>The attributes whose value lists the results must be matched against.</summary>
        IList AttributesForMultipleValueMatch { get; }
    }
}
