using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// Receives an N-EVENT-REPORT (the role reversed: the SCU of the event report service takes
    /// the report from its peer and answers it).
    /// </summary>
    public interface IDICOMNEventReportSCU
    {
        /// <summary>Takes the report command and data set and answers the report.</summary>
        void Process(IDataObject reportRequest, IDataObject reportData);

        IDataObject NEventReportRequest { get; }

        IDataObject NEventReportData { get; }
    }
}
