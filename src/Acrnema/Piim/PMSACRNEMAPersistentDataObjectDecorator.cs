using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim {
    /// <summary>DORLELIO Acr Nema Persistent Data Object Decorator
    /// </summary>
    [System.Serializable]
    public class PMSACRNEMAPersistentDataObjectDecorator : PMSACRNEMAHierarchicalDataObjectDecorator, IPersistentDataObject, IHierarchicalDataObject, IDataObject {
        private string extraRoidInfo = null;

        /// <summary>Constructor</summary>
        public PMSACRNEMAPersistentDataObjectDecorator(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, IList referencedPersistentDataObject) : base(dictionary, referencedPersistentDataObject) {
        }
        /// <summary>Get an unique data object ID</summary>
        public virtual string ROID {
            get {
                // Form: top super type in upper case, an optional "(extra)", then "+" and the
                // first delegator's ROID, for example "SERIES+native-roid". AccessObject splits on
                // that first "+".
                string roid = Type;
                if (roid != null) {
                    // Different subtypes map to one top type, so their ROIDs share a prefix.
                    roid = DAIDictionaryUtil.GetTopSuperObjectType(roid, Dictionary);
                    roid = roid.ToUpper(CultureInfo.InvariantCulture);
                } else {
                    roid = "?";
                }
                if (extraRoidInfo!=null) {
                    roid = roid + "("+extraRoidInfo+")";
                }
                if (Delegator != null) {
                    string delegatorRoids = "";
                    // Only the first delegator is used; merged duplicates give the same ROID
                    // because they share Delegator[0].
                    delegatorRoids = ((IPersistentDataObject)Delegator[0]).ROID;
                    roid = roid + "+" + delegatorRoids;
                }
                return roid;
            }
        } // ROID
        /// <summary>Load the meta data of the current data object, its subordinates or its
        /// super-ordinate</summary>
        public virtual void Load() {
            // Loads the data before full access mode is switched on, so a failed load leaves the
            // mode as it was.
            SetupFullAccess();
            ModeFullAccess = true;
        }
        /// <summary>Not supported by this decorator; always fails.</summary>
        public virtual void ForceLoad() {
            throw new FailException("Method 'ForceLoad' not implemented.");
        }

        /// <summary>Not supported by this decorator; always fails.</summary>
        public virtual void Save() {
            throw new FailException("Method 'Save' not implemented.");
        }

        /// <summary>Get's the ROID of the parent (doesn't try to make a complete ACPParent)</summary>
        public virtual string ParentROID {
            get {
                string roidP = null;
                IHierarchicalDataObject parentObject = null;
                try {
                    // A parent that has left the repository gives a null ROID instead of an
                    // exception.
                    parentObject = Parent;
                } catch (NotPresentException) {
                }
                if (parentObject is IPersistentDataObject) {
                    roidP = ((IPersistentDataObject)parentObject).ROID;
                }
                return roidP;
            }
        }
        /// <summary>Enable extra debug information on this object in its ROID</summary>
        internal virtual string ExtraRoidInfo {
            set { 
                extraRoidInfo = value;
            }
        }

        /// <summary>Returns a string representation of the object.</summary>
        public override string ToString() {
            StringBuilder text = new StringBuilder("PMSACRNEMAPersistentDataObjectDecorator ");
            text.Append(ROID);
            text.Append(" -> ");
            text.Append(base.ToString());
            return text.ToString();
        }
    }
}
