// Stand-in for the platform's evaluable query expression: tells whether a data object matches.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query
{
    public interface IPkgDataQueryExpression : IDataQueryExpression
    {
        bool Evaluate(IDataObject dataObject, bool matchMissingAttributes);

        /// <summary>The same expression built anew with another factory.</summary>
        IDataQueryExpression Convert(IDataQueryExpressionFactory factory);
    }
}
