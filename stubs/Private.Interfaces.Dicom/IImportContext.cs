// Stand-in for the platform's flags a stream carries about the transfer it is part of.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IImportContext
    {
        /// <summary>Whether the data is being imported (rather than read for display).</summary>
        bool ImportContext { get; set; }
        bool TransferInProgress { get; set; }
    }
}
