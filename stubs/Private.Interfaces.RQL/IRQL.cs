// Stand-in for the platform's repository query language (RQL): parses a "select ... from TYPE where ..." statement into a data query.
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Interfaces.RQL
{
    public interface IRQL
    {
        IDataQuery Parse(IDataQueryItemsFactory itemsFactory, QueryExpressionFactory expressionFactory, object context, IDataDictionary dictionary, string statement);
    }
}
