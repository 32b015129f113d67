using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Implements the DICOM Network IDataObject.
    /// </summary>
    public class DICOMNetworkDataObject : DICOMDataObject
    {
        /// <summary>
        /// Default constructor for standalone usage.
        /// </summary>
        public DICOMNetworkDataObject()
            : base()
        {
        }

        /// <summary>
        /// Factory method to create an instance of IDataObject.
        /// </summary>
        /// <returns>IPersistentDataObject new instance of IPersistentDataObject.</returns>
        public override IPersistentDataObject CreateIPersistentDataObject()
        {
            // Persistent objects made by this factory use the network-specific type.
            return new DICOMNetworkPersistentDataObject();
        }

        /// <summary>
        /// Factory method to create an instance of IHierarchicalDataObject.
        /// </summary>
        /// <returns>IHierarchicalDataObject new instance of Persistent.</returns>
        public override IHierarchicalDataObject CreateIHierarchicalDataObject()
        {
            // Hierarchical objects made here also use the network-specific type.
            return new DICOMNetworkHierarchicalDataObject();
        }

        /// <summary>
        /// Factory method to create an instance of IDataObject.
        /// </summary>
        /// <returns>IDataObject new instance of IDataObject.</returns>
        public override IDataObject CreateIDataObject()
        {
            // A new DICOMNetworkDataObject is returned, so objects made from this factory keep
            // producing network-backed instances.
            return new DICOMNetworkDataObject();
        }

    }
}
