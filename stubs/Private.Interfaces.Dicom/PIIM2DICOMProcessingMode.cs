// Stand-in for the platform's processing modes of the conversion from the normalized (PIIM) model to DICOM.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public enum PIIM2DICOMProcessingMode
    {
    }
}
