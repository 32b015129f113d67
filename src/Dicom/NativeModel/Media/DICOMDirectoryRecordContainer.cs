using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using System;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
#pragma warning disable 1591
    /// <summary>
    /// DICOMDirectoryRecordContainer defines the container for a native Dicom DirectoryRecordIdentifier, it will also hold the DICOMDREF number.
    /// </summary>
    public class DICOMDirectoryRecordContainer : IDICOMDirectoryRecordContainer
    {
       /// <summary>
       /// Only DICOMDataObject instances are accepted, which the constructor enforces.
       /// </summary>
       private DataAccess.DataObject.DICOMDataObject record;
       private int refRecordWrittenCount;

       /// <summary>
       /// Initializes a new instance of the <see cref="DICOMDirectoryRecordContainer"/> class.
       /// </summary>
       /// <param name="givenRecord">Dicom Data Object</param>
       /// <exception cref="ArgumentException">If the given Data Object is not of type DICOM Directory Record.</exception>
       public DICOMDirectoryRecordContainer(IDataObject givenRecord)
        {
            // A null argument and an argument of the wrong type both fail with the same
            // ArgumentException.
            if (givenRecord == null || !(givenRecord is DataAccess.DataObject.DICOMDataObject))
            {
                throw new ArgumentException("Unable to instantiate DICOMDirectoryRecordContainer");
            }
            else
            {
                record = givenRecord as DataAccess.DataObject.DICOMDataObject;
            }
        }

       /// <summary>
       /// Gets native Dicom DirectoryRecordIdentifier.
       /// </summary>
       public virtual IDataObject DirectoryRecord
       {
           get { return this.record; }
       }

       /// <summary>
       /// Gets or sets the DICOMDREF number.
       /// </summary>
       public virtual int RefRecordsWrittenCount
        {
            get { return this.refRecordWrittenCount; }
            // The setter does no validation, so callers keep this count consistent themselves.
            set { this.refRecordWrittenCount = value; }
        }
  }
#pragma warning restore 1591
}
