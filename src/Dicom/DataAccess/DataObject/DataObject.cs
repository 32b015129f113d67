/*
 * Extends the read-only DICOM base with further data-object interfaces and offers context storage
 * keyed by a uint ID, through both an explicit indexer and a get/set method pair, all delegating
 * to the inherited indexer.
 */
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject {
    public class DataObject: DICOMReadOnlyDataObject, IDataObject, IDataObjectDictionaryAccess,
        IPkgDataObject,  IDataObjectLazyBulk, IDataObjectCreate, IPkgDataAttributeValue, IContextAccess {

        public DataObject() {
        }

        object IContextAccess.this[uint contextID] {
            get {return this[contextID];}
            set {this[contextID] = value;}
        }

        /// <summary>
        /// IContextAccess in its method form; the same storage as the indexer.
        /// </summary>
        public virtual object get_ContextObject(uint contextID) {
            return this[contextID];
        }

        /// <summary>
        /// Writes through the same inherited indexer, so get_ContextObject and the IContextAccess
        /// indexer read back this value for the same ID.
        /// </summary>
        public virtual void set_ContextObject(uint contextID, object value) {
            this[contextID] = value;
        }
    }
}
