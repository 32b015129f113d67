// Stand-in for the platform's job-management state model: the states a job's status code takes.
namespace Zentevik.EvvaVex.Public.InformationModels
{
    public static class JMSM
    {
        public const int JOB_STATUS_ACTIVE = 1;
        public const int JOB_STATUS_ERROR = 2;
        public const int JOB_STATUS_INTERUPTED = 3;
    }
}
