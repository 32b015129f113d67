namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// The C-FIND/C-MOVE information model in use: patient root, study root or patient/study only.
    /// </summary>
    public interface IDICOMQueryModels
    {
        bool IsPatientRootModelActive { get; }

        bool IsStudyRootModelActive { get; }

        bool IsPatientStudyOnlyModelActive { get; }

        string ActiveRootModel { set; }
    }
}
