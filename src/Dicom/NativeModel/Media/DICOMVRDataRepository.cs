namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

    /// <summary>
    /// Represents the Dicom Media information object of any Media with a file system.
    /// The directory structure conforms with the ways that files are written in 
    /// Dicom media, using the hierarchical directory facilities of the file system.
    /// </summary>
    public class DICOMVRDataRepository : DICOMMediaDataRepository
    {
        /// <summary>
        /// Create an instance of administration
        /// </summary>
        /// <param name="property">property</param>
        /// <param name="readWriteLock">readWrite lock</param>
        /// <returns>dicomAdmin</returns>
        protected override DICOMMediaAdministration CreateNewAdministration(PropertyBundle property, short[] readWriteLock)
        {
            // The lock passed in is the short[] instance itself, which the base classes use as the
            // lock object.
            return new DICOMVRAdministration(property, readWriteLock);
        }

        /// <summary>
        /// Create an instance of controller
        /// </summary>
        /// <param name="readWriteLock">readWrite lock </param>
        /// <returns>DICOMMediaReadWriteController</returns>
        protected override DICOMMediaReadWriteController CreateController(short[] readWriteLock)
        {
            return new DICOMVRReadWriteController(readWriteLock);
        }
    }
}
