// Stand-in for the platform's evaluable query expression: tells whether a data object matches.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query
{
    public interface IPkgDataQueryExpression
    {
        bool Evaluate(IDataObject dataObject, bool matchMissingAttributes);
    }
}
