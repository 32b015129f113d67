namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    // The member that names the media data-object manager; it builds with the media classes
    // (Dicom/NativeModel/Media), which IDICOMMediaDataObjectManager names.
    public partial interface IDICOMMediaHierarchicalDataObject
    {
        /// <summary>
        /// The manager that reads the records of the DICOMDIR this object belongs to.
        /// </summary>
        IDICOMMediaDataObjectManager DataObjectManager { set; }
    }
}
