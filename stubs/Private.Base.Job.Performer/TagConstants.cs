// Stand-in for the platform's tags of performer in-params and repository configurations.
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class TagConstants
    {
        /// <summary>In-param: id of the repository the job works on (0x30018005).</summary>
        public const uint REPOSITORY_ID = 805380101u;
        /// <summary>Repository configuration: home directory or device name (0x30011024).</summary>
        public const uint HOME_DIR = 805376036u;
        /// <summary>Repository configuration: name of the repository class (0x30011002).</summary>
        public const uint REPOSITORY_CLASS_NAME = 805376002u;
    }
}
