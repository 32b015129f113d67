// Stand-in for the platform's repository client: the size of a pull, known once the selection is read.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client
{
    public interface IGetNrOfLeaves
    {
        int NrOfLeaves { get; }

        /// <summary>When true, InitializePull adds up the bulk sizes of the leaves.</summary>
        bool SizeEstimationEnabled { get; set; }

        /// <summary>The bytes of bulk data of the leaves (0 unless size estimation is enabled).</summary>
        long EstimatedTotalPullSize { get; }

        /// <summary>The units of progress of the pull: one per object pulled.</summary>
        int ProgressUnitCount { get; }
    }
}
