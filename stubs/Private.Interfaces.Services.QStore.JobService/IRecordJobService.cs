// Stand-in for the platform's disc-recording job service (reached over remoting; the code only obtains it).
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.JobService
{
    public interface IRecordJobService
    {
    }
}
