using System.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// The DICOMDIR of a medium held in memory: its directory records as a hierarchy of data
    /// objects, kept in step with the objects stored on or deleted from the medium.
    /// </summary>
    public interface IDICOMMediaAdministration
    {
        /// <summary>Starts an empty DICOMDIR (a medium without one).</summary>
        void InitAdminEmpty(IDICOMController controller);

        /// <summary>Starts from the meta header and data set of a DICOMDIR read from the medium.</summary>
        void InitAdminWithDicomDir(IDataObject dicomDirMetaHeader, IDataObject dicomDirDataSet, IDICOMController controller);

        /// <summary>The medium's configuration (profiles), which selects the record types.</summary>
        IDataObject Medium { set; }

        /// <summary>Builds the DICOMDIR data set from the records held.</summary>
        IDataObject RecreateDicomDir();

        /// <summary>The meta header of the DICOMDIR.</summary>
        IDataObject MetaHeader { get; }

        /// <summary>Adds records for a stored object and gives its ROID.</summary>
        string AddObject(IDataObject metaHeader, IDataObject dataObject);

        /// <summary>Adds records for a stored object under the given ROID.</summary>
        void AddObject(IDataObject metaHeader, IDataObject dataObject, string roid);

        /// <summary>Gives the records of an object a new ROID.</summary>
        void UpdateROID(IDataObject metaHeader, IDataObject dataObject, string oldROID, string newROID);

        /// <summary>The root of the record hierarchy.</summary>
        IHierarchicalDataObject Root { get; }

        /// <summary>True while the DICOMDIR on the medium matches the records held.</summary>
        bool DicomDirObjectIsUptoDate { get; set; }

        bool RegenerateDicomdirContext { set; }

        bool MediaIheEnabled { set; }

        bool CreateInMemoryDicomdir { get; set; }

        bool Invalid { get; set; }

        /// <summary>Removes the records of the object with this ROID.</summary>
        void DeleteObject(string roid);

        /// <summary>Tells the file repository service that the medium changed.</summary>
        void FireRepositoryUpdatedEvent();

        /// <summary>A new ROID for an object of this SOP class.</summary>
        string GenerateROID(string sopClassUID);

        /// <summary>The folder below the medium's root where the files go.</summary>
        string FileSetPathLeader { get; }

        IDICOMController ReadWriteController { get; }

        /// <summary>The ROIDs of the objects the given ROIDs' records refer to.</summary>
        IList GetRefObjectROIDs(string[] roids);

        void ReleaseResources();

        /// <summary>How many connections use this administration.</summary>
        int ReferenceCount { get; set; }
    }
}
