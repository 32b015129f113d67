// Stand-in for the platform's bulk data made of several parts read one after the other as one stream.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataVectorStream : IBulkDataStreamAccess
    {
        /// <summary>Takes the parts (IBulkData); fixedParts when their sizes are final, explicitClose when the parts are closed with this object.</summary>
        void Init(ArrayList bulkObjects, bool fixedParts, bool explicitClose);
        /// <summary>As the three-argument Init, the parts not closed with this object.</summary>
        void Init(ArrayList bulkObjects, bool fixedParts);
        ArrayList BulkObjects { get; }
        bool ExplicitClose { get; set; }
        /// <summary>Sets the window onto the part that holds the whole range; false when no one part holds it.</summary>
        bool GetWindow(long offset, long length, IBulkDataWindow window);
    }
}
