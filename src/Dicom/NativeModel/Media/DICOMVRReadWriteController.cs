namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Processes read / write requests for the Dicom record
    /// .
    /// </summary>
    /// <remarks>
    /// The Dicom controller has the methods with a session oriented
    /// relationship to the calling code.This enables the controller to provide a range of operations
    /// across multiple instances of the <see cref="DICOMDataStream"/> read and write processors.
    /// </remarks>
    public class DICOMVRReadWriteController : DICOMMediaReadWriteController
    {
        /// <summary>
        /// Initializes a new instance of the DICOMVRReadWriteController class with a reference to the Administration object
        /// </summary>
        /// <param name="readWriteLockObject">Object used for read write lock</param>
        public DICOMVRReadWriteController(object readWriteLockObject)
            : base(readWriteLockObject)
        {
        }

        /// <summary>
        /// Storing one Dicom object in the DS , index
        /// </summary>
        /// <param name="dataObject">dataobject</param>
        /// <returns>Orginal roid</returns> 
        /// <exception cref="FailException">
        /// An unexpected exception occurred.
        /// </exception>
        protected override string StoreOneObject(IDataObject dataObject)
        {
            // The size is recorded only after the base store has written the file, because AddSize
            // reads the file's length from disk and may trigger a span.
            string roid = base.StoreOneObject(dataObject);
            ((DICOMVRAdministration) this.dicomAdministration).AddSize(roid);
            return roid;
        }
    }
}
