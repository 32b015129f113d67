// Stand-in for the platform's disc-store statistics service (reached over remoting; the code only obtains it).
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StatisticsService
{
    public interface IStatisticsService
    {
    }
}
