// Stand-in for the platform's query-expression factory handed to the RQL parser (the parser builds the expressions; the code calls no member).
namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryExpressionFactory
    {
    }
}
