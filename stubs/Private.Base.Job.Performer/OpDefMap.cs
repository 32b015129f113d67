// Stand-in for the platform's operational definitions: the data-object types of performer in- and out-params.
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class OpDefMap
    {
        /// <summary>Out-params of the delete performer.</summary>
        public const string DeleteFileOutParams = "DeleteFileOutParams";
    }
}
