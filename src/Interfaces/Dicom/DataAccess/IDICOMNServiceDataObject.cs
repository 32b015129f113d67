namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// The data set of a DICOM N-service (N-CREATE, N-SET, N-GET, N-ACTION, N-EVENT-REPORT) with
    /// the SOP class and instance it is about.
    /// </summary>
    public interface IDICOMNServiceDataObject
    {
        string SOPClassUID { get; set; }

        string SOPInstanceUID { get; set; }
    }
}
