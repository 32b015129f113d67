// Stand-in for the platform's connection whose throughput a job can limit.
namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
    public interface IThrottleConnection
    {
        void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps);
        void Unthrottle();
    }
}
