// Stand-in for the platform's status annotation as the performer layer names it: the same work as Private.Base.Utilities.DataAccess.StatusTagAnnotater.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Base.Repository.Performer
{
    public static class StatusTagAnnotater
    {
        /// <summary>Writes the status text under the tag of each object of the set and saves stored objects; false when there is no set.</summary>
        public static bool AnnotateSet(ICollection objects, uint statusTag, string status)
        {
            return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.StatusTagAnnotater.AnnotateSet(objects, statusTag, status);
        }
    }
}
