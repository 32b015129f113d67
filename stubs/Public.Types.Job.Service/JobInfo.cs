// Stand-in for the platform's job description of the job service (the code passes it along only).
using System;

namespace Zentevik.EvvaVex.Public.Types.Job.Service
{
    [Serializable]
    public class JobInfo
    {
    }
}
