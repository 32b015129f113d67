// Stand-in for the platform's public job service (the code passes it along only).
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Service
{
    public interface IJobService
    {
    }
}
