using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The move SCP side of a PIIM network connection: what the C-MOVE request that came on the association asks
    /// for, as the ROIDs of the objects to send and as the UIDs of each query level.
    /// </summary>
    public interface IMoveSCP
    {
        /// <summary>The ROIDs of the objects the pending move request selects, found through the query items given.</summary>
        IDataROIDArray GetROIDS(IDataQueryExpressionFactory theQueryExpressionFactory, IDataQueryItemsFactory theQueryItemsFactory, IDataQueryEvaluate dataQueryEvaluate);

        /// <summary>The UIDs the pending move request names, per level of the query hierarchy (patient, study, series, image).</summary>
        string[][] UIDS { get; }
    }
}
