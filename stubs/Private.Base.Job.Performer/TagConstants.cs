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
        /// <summary>In-param: the ROIDs of the objects the job works on (0x30018004).</summary>
        public const uint SELECTED_ROIDS = 805380100u;
        /// <summary>In-param: label of the medium (0x3001800E).</summary>
        public const uint MEDIUM_LABEL = 805380110u;
        /// <summary>Out-param: sub status code of a failed job (0x30018015).</summary>
        public const uint SUB_ERR_CODE = 805380117u;
        /// <summary>Repository configuration: aliases of the connection plug-ins (IConnectionPlugin) to attach (0x300110F0; 0x30011030 is the peer host of a network repository).</summary>
        public const uint CONNECTION_PLUGINS = 805376240u;
        /// <summary>Connection context handed to the connection plug-ins of a delete.</summary>
        public const string DELETE = "Delete";
    }
}
