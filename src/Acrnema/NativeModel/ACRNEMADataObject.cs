/*
 * Specializes the DICOM data object for ACR-NEMA by overriding its three factory methods, each
 * returning a new ACR-NEMA counterpart instead of the base type.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel {
    public class ACRNEMADataObject: DICOMDataObject {

        public ACRNEMADataObject() {
        }

        public override IPersistentDataObject CreateIPersistentDataObject() {
            return new ACRNEMAPersistentDataObject();
        }

        public override IHierarchicalDataObject CreateIHierarchicalDataObject() {
            return new ACRNEMAHierarchicalDataObject();
        }

        /// <summary>
        /// Each call builds a separate new instance of this same class.
        /// </summary>
        public override IDataObject CreateIDataObject() {
            return new ACRNEMADataObject();
        }
    }
}
