// Stand-in for the platform's storage-device access: one entry of a device's index (the DICOM attributes of a patient, study, series or instance, its level and its index URI).
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public class IndexDicomObject
    {
        public IndexDicomObject(DicomObject result, string indexURI, string type, string deviceID)
        {
            Result = result;
            IndexURI = indexURI;
            Type = type;
            DeviceID = deviceID;
        }

        public DicomObject Result { get; private set; }
        public string IndexURI { get; private set; }
        public string Type { get; private set; }
        public string DeviceID { get; private set; }
    }
}
