using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
	/// <summary>
	/// The query side of an SCP connection: turns the received C-FIND identifier into data
	/// queries and sends the matches back as C-FIND responses.
	/// </summary>
	public interface IQuerySCP
	{
		/// <summary>The data queries of the received identifier; domain gives the objects to search among (null for all).</summary>
		IList GetDataQuery(IDataQueryExpressionFactory theQueryExpressionFactory, IDataQueryItemsFactory dataQueryItemsFactory,
			IDataQueryEvaluate dataQueryEvaluate, bool doSuppressMetaAttributesForQuery, out IList domain);

		/// <summary>Sends the matches as pending responses; false when the peer can take no more.</summary>
		bool SendQueryResponse(IList queryResponse);

		/// <summary>Ends the query on a C-CANCEL.</summary>
		void CancelQuery();

		/// <summary>True when an identifier attribute holds several values, each to be matched.</summary>
		bool IsMultipleValueMatchingNeeded { get; }

		/// <summary>The tags of the attributes with several values to match.</summary>
		IList AttributesForMultipleValueMatch { get; }
	}
}
