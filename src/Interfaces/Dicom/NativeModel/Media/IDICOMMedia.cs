namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// Marks a repository or connection that works on a DICOM medium (a folder with a DICOMDIR).
    /// </summary>
    public interface IDICOMMedia
    {
    }
}
