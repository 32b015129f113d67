// Stand-in for the platform information model's job object: tags of a job's data.
namespace Zentevik.EvvaVex.Public.InformationModels
{
    public enum JODOM : uint
    {
        /// <summary>The job-management status of the job (a JMSM value).</summary>
        priStatusErrorCode = 0x30017251u
    }
}
