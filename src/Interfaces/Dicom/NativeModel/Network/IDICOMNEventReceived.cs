using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-EVENT-REPORT just received: its command and data set.
    /// </summary>
    public interface IDICOMNEventReceived
    {
        IDataObject NEventReportRequest { get; }

        IDataObject NEventReportData { get; }

        /// <summary>True when reading the report failed with an I/O error (the association is gone).</summary>
        bool IOError { get; }

        event DICOMNEventHandler DICOMNEventReceived;
    }
}
