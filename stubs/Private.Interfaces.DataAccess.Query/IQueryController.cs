// Stand-in for the platform's query-controller interface: whether results not matching every key may be returned.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query
{
    public interface IQueryController
    {
        void AllowQueryResultFiltering(bool allowNonMatchingResultReturn);
    }
}
