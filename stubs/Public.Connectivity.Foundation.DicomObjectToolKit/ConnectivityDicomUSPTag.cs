// Stand-in for the platform's named DICOM tags of the DICOM object toolkit.
namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public enum ConnectivityDicomUSPTag : uint
    {
        SOPClassUID = 0x00080016u,
    }
}
