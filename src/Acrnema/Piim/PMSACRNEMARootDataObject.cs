// Class Name  : PMSACRNEMARootDataObject
// Purpose     : Represents the DORLELIO ACR-NEMA info model's Root data type. This is a view model.
using System;
using System.Collections;
using System.Text;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim 
{
    /// <summary>
    /// Root of an ACR-NEMA view. It holds no attributes of its own and presents the patients under
    /// the native connection's root as its children, each wrapped in a decorator that reads through
    /// the DORLELIO dictionary. Init with both connections must come first: almost every member
    /// throws FailException until then, and a second Init also throws.
    /// </summary>
    [Serializable]
	public class PMSACRNEMARootDataObject : IRootDataObject
	{
        /// <summary>
        /// Connection the data dictionary is taken from when Children builds its list. It is set
        /// once by Init.
        /// </summary>
        private IDataRepositoryConnection dorlelioConnection;
        /// <summary>
        /// Connection whose Root supplies the raw patient objects and the persistent ROID. Children
        /// and ROID use it without a null check.
        /// </summary>
        private IDataRepositoryConnection nativeConnection;

        private IBroker          contextBroker = null;
        /// <summary>
        /// Cache of the built child list. It stays null until Children first succeeds, and from
        /// then on it is returned as is, so later repository changes are not seen.
        /// </summary>
        private IList            rootChildren;
        /// <summary>
        /// Starts false. It can only be switched on through the ModeFullAccess setter while a
        /// provider is present.
        /// </summary>
        private bool             modeFullAccess = false;
        /// <summary>
        /// Protected so derived roots can reach it. It is handed to every patient decorator and to
        /// the compose step in Children.
        /// </summary>
        protected IDataAccess    fullAccessProvider;
        private bool rootInitialized = false;
        private IDataDictionary  dorlelioDictionary;

        /// <summary>
        /// Both connections are stored without checks. A null native connection only fails later,
        /// when Children or ROID dereferences it.
        /// </summary>
        public virtual void Init(IDataRepositoryConnection theDorlelioConnection, IDataRepositoryConnection theNativeConnection) 
        {
            // Prevents re-binding: once set, the connections cannot be replaced, so the child
            // cache built from them stays consistent with them.
            if(rootInitialized)
            {
                throw new FailException("Root object is already initialized with Repository connections!");
            }

            dorlelioConnection = theDorlelioConnection;
            nativeConnection = theNativeConnection;
            contextBroker = Broker.GetBroker("DORLELIO_ACRNEMA_MOD");
            rootInitialized = true;
        }

        /// <summary>
        /// Write-only, and Init must have run first. Setting null also forces full-access mode off.
        /// Setting a provider leaves the mode as it was, so callers turn the mode on afterwards
        /// through ModeFullAccess.
        /// </summary>
        public virtual IDataAccess FullAccessProvider
        {
            set
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                fullAccessProvider = value;

                if(fullAccessProvider == null)
                {
                    modeFullAccess = false;
                }
            }
        }

        /// <summary>
        /// Type-based setup is refused, because this object is only set up through the connection
        /// overload of Init.
        /// </summary>
        public virtual void Init(string dataObjectType) 
        {
            throw new FailException("Already initialized");
        }

        public virtual void InitFrom(IDataObject dataObject) 
        {
            throw new FailException("Already initialized");
        }

        /// <summary>
        /// The comparison ignores case, so "root" and "ROOT" both match.
        /// </summary>
        public virtual bool IsKindOfType(string anObjectType) 
        {
            return string.Compare(anObjectType, "Root", true) == 0;
		}

        /// <summary>
        /// The root carries no attributes. Once initialized, this is always zero, Attributes and
        /// AttributeTags return null, and HasAttribute returns false.
        /// </summary>
        public virtual int NumberOfAttributes 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return 0;
            }
        }

        public virtual string Type  
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return "Root";
            }
        }

        public virtual IList Attributes 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return null;
            }
        }

        public virtual bool HasAttribute(uint tag) 
        {
            if(!rootInitialized)
            {
                throw new FailException("Root object is not initialized with Repository connections!");
            }

            return false;
        }

        public virtual uint[] AttributeTags 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return null;
            }
        }

        /// <summary>
        /// Unlike the members above, this and GetAttributeValue skip the initialization check and
        /// return null in any state.
        /// </summary>
        public virtual IDataAttribute GetAttribute(uint tag) 
        {
            return null;
        }
        
        public virtual IDataAttributeValue GetAttributeValue(uint tag) 
        {
            return null;
        }

        // IHierarchicalDataObject methods

        public virtual IHierarchicalDataObject Parent 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the cache when it is present and otherwise builds it through Children. Any
        /// exception during the build is swallowed and reported as zero children. Because
        /// rootChildren is then still null, the next call tries to build again.
        /// </summary>
        public virtual int NumberOfChildren 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                if(rootChildren != null)
                {
                    return rootChildren.Count;
                }
                else
                {
                    try
                    {
                        return Children.Count;
                    }
                    catch(Exception)
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Only "Patient", in any case, is counted. For example, "PATIENT" gives NumberOfChildren,
        /// while "Study" gives 0.
        /// </summary>
        public virtual int GetNumberOfChildrenOfType(string dataObjectType) 
        {
            if(!rootInitialized)
            {
                throw new FailException("Root object is not initialized with Repository connections!");
            }

            if(string.Compare(dataObjectType, "Patient", true) == 0) 
            {
                return NumberOfChildren;
            }
            else
            {
                return 0;
            }
		}

        /// <summary>
        /// Built once and then cached. The native root's children are reduced by the helper to
        /// unique patient entries, and each entry becomes a decorator that shares this root's
        /// dictionary, provider, mode and native connection.
        /// </summary>
        public virtual IList Children 
        {
            get 
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                if(rootChildren != null)
                {
                    return rootChildren;
                }

                IList patientRoot = Factory.CreateIOrderedCollection();
                IList patientRoots = nativeConnection.Root.Children;

				// The dictionary is only taken when the DORLELIO connection exposes one; otherwise
				// dorlelioDictionary stays at whatever it held before, null on first use.
				if (dorlelioConnection is IGetDataDictionary) 
                {
                    dorlelioDictionary = (((IGetDataDictionary)dorlelioConnection).Dictionary);
                }

                // Fixed values: every decorator shows all tags, and with compose left false the
                // decorators themselves become the children.
                bool showAllTags = true;
                bool composePatientsAboveStudyRoot = false;

				// If the native root returns a null child list, the count stays at zero and the
				// key table is empty.
				int noofchildren=0;
                if (patientRoots!=null) 
                {
                    noofchildren=patientRoots.Count;
                }
                // Sized by the native child count. The helper fills the first entries and returns
                // how many it filled, and only those are read below. For example, with 5 native
                // children and a return of 2, only slots 0 and 1 are used.
                IList[] uniqueKeyTable = new IList[noofchildren];
                int noOfUniquePatients = 0;

                // The dictionary passed here may still be null if the DORLELIO connection offers
                // none.
                noOfUniquePatients = PIIMUtils.GetUniqueListOfObjects(patientRoots, uniqueKeyTable, dorlelioDictionary, "Patient");

                for (int i = 0; i < noOfUniquePatients; i++)
                {
                    IList uniquePatientRoot = uniqueKeyTable[i];
                    // Each filled slot holds a list of native objects, and the whole list goes to
                    // one decorator.
                    PMSACRNEMAPersistentDataObjectDecorator patientDecorator = new PMSACRNEMAPersistentDataObjectDecorator(dorlelioDictionary, uniquePatientRoot);

                    // These values are set on the decorator only here. Later changes to the root's
                    // provider or mode are not pushed to decorators that are already in the cache.
                    patientDecorator.FullAccessProvider = fullAccessProvider;
                    patientDecorator.ModeFullAccess = modeFullAccess;
                    patientDecorator.NativeConnection = nativeConnection;
                    patientDecorator.ShowAllTags = showAllTags;
                    // Parent points back at this root so that navigation from a patient can return
                    // here.
                    patientDecorator.Parent = this;
                    patientDecorator.Type = "Patient";

                    patientRoot.Add(patientDecorator);
                }

                // The compose path would rebuild the list above a study-root model, using both
                // connections and the same access settings.
                if(composePatientsAboveStudyRoot)
                {
                    rootChildren = PIIMUtils.ComposePatientsAboveStudyRootModel(patientRoot, dorlelioConnection, dorlelioDictionary, nativeConnection, modeFullAccess, fullAccessProvider, "PATIENT");
                }
                else
                {
                    rootChildren = patientRoot;
                }

                return rootChildren;
            }
		}

		/// <summary>
		/// Uses the same case-insensitive "Patient" test. Any other type gives null rather than an
		/// empty list.
		/// </summary>
		public virtual IList GetChildrenOfType(string dataObjectType) 
        {
            if(!rootInitialized)
            {
                throw new FailException("Root object is not initialized with Repository connections!");
            }

            if(string.Compare(dataObjectType, "Patient", true) == 0) 
            {
            return (Children);
            }
            else
            {
                return null;
            }
		}

        /// <summary>
        /// Prefixes the native root's ROID, so "abc" becomes "ROOT+abc". The cast requires the
        /// native root to implement IPersistentDataObject; if it does not, an InvalidCastException
        /// is thrown.
        /// </summary>
        public virtual string ROID
        {
            get
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                string persistentROID = ((IPersistentDataObject)nativeConnection.Root).ROID;

                StringBuilder roidBuilder = new StringBuilder();

                roidBuilder.Append("ROOT");
                roidBuilder.Append('+');
                roidBuilder.Append(persistentROID);

                return roidBuilder.ToString();
            }
        }

        // IPersistentDataObject methods

        public virtual void Load() 
        {
            // Nothing is loaded here: Load and ForceLoad only check that Init has run, because the
            // children are fetched lazily by Children.
            if(!rootInitialized)
            {
                throw new FailException("Root object is not initialized with Repository connections!");
            }
        }

        public virtual void ForceLoad() 
        {
            if(!rootInitialized)
            {
                throw new FailException("Root object is not initialized with Repository connections!");
            }
        }
    
        /// <summary>
        /// Saving is refused in every state, even before Init.
        /// </summary>
        public virtual void Save() 
        {
            throw new FailException("Save not allowed on PMSACRNEMA Root object");
        }

        /// <summary>
        /// A root has no parent, so this is null once initialized.
        /// </summary>
        public virtual string ParentROID
        {
            get
            {
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return null;
            }
        }

		// IViewMode methods
		public virtual bool ModeFullAccess
		{
			get
			{
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                return modeFullAccess;
			}
			// Ignored when no full-access provider is set, so set FullAccessProvider first. The
			// new value only reaches decorators built after it, because Children caches them.
			set
			{
                if(!rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }

                if(fullAccessProvider != null)
                {
    				modeFullAccess = value;
                }
			}
		}
    
        #region Members the data-object interfaces also ask for
        // The root holds no attributes: it is read through Children only and nothing is read from or written on it.
        IHierarchicalDataObject IHierarchicalDataObject.Parent
        {
            get { return Parent; }
            // Refuses re-parenting, because a root has no parent.
            set { throw new FailException("Parent not allowed on ACRNEMA Root object"); }
        }

        int IDataObjectReadAccess.GetDORLELIORepresentation(uint tag)
        {
            // Minus one is returned for every tag, because the root has no attribute whose
            // representation could be reported.
            return -1;
        }

        int IDataObjectReadAccess.GetDICOMRepresentation(uint tag)
        {
            return -1;
        }

        object IDataObject.this[uint tag]
        {
            // Reads yield null for every tag, and writes throw.
            get { return null; }
            set { throw new FailException("Write not allowed on ACRNEMA Root object"); }
        }

        int IDataAttributeValue.NrOfElements
        {
            // Counts the root as a single element.
            get { return 1; }
        }

        /// <summary>There is one root per connection: equal only to itself.</summary>
        CompareResult IDataAttributeValue.Compare(IDataAttributeValue compareValue)
        {
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        void IDataAttributeValue.InitFrom(IDataAttributeValue dataAttributeValue)
        {
            // Refused for the same reason as the other InitFrom: setup only happens through the
            // connection overload of Init.
            throw new FailException("Already initialized");
        }

        void IDataObjectWriteAccess.RemoveTag(uint tag)
        {
            // Removal throws FailException whatever the tag and whether or not Init has run.
            throw new FailException("RemoveTag not allowed on ACRNEMA Root object");
        }

        byte[] IDataObjectReadAccess.GetByte(uint tag)
        {
            // Every typed read throws for every tag. To probe the root without an exception, use
            // the indexer or GetAttribute, which return null.
            throw new FailException("GetByte method not implemented");
        }

        short[] IDataObjectReadAccess.GetInt16(uint tag)
        {
            throw new FailException("GetInt16 method not implemented");
        }

        ushort[] IDataObjectReadAccess.GetUInt16(uint tag)
        {
            throw new FailException("GetUInt16 method not implemented");
        }

        int[] IDataObjectReadAccess.GetInt32(uint tag)
        {
            throw new FailException("GetInt32 method not implemented");
        }

        uint[] IDataObjectReadAccess.GetUInt32(uint tag)
        {
            throw new FailException("GetUInt32 method not implemented");
        }

        long[] IDataObjectReadAccess.GetInt64(uint tag)
        {
            throw new FailException("GetInt64 method not implemented");
        }

        float[] IDataObjectReadAccess.GetSingle(uint tag)
        {
            throw new FailException("GetSingle method not implemented");
        }

        double[] IDataObjectReadAccess.GetDouble(uint tag)
        {
            throw new FailException("GetDouble method not implemented");
        }

        string[] IDataObjectReadAccess.GetString(uint tag)
        {
            throw new FailException("GetString method not implemented");
        }

        string[] IDataObjectReadAccess.GetDataROID(uint tag)
        {
            throw new FailException("GetDataROID method not implemented");
        }

        IDataObject[] IDataObjectReadAccess.GetDataObject(uint tag)
        {
            throw new FailException("GetDataObject method not implemented");
        }

        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData[] IDataObjectReadAccess.GetBulkData(uint tag)
        {
            throw new FailException("GetBulkData method not implemented");
        }

        void IDataObjectWriteAccess.SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData[] values)
        {
            // Every typed setter refuses the write with FailException, before or after Init, so
            // this root is read-only through every write path.
            throw new FailException("SetBulkData not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values)
        {
            throw new FailException("SetByte not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[] values)
        {
            throw new FailException("SetDataObject not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new FailException("SetDataROID not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values)
        {
            throw new FailException("SetDouble not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values)
        {
            throw new FailException("SetInt16 not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values)
        {
            throw new FailException("SetInt32 not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values)
        {
            throw new FailException("SetInt64 not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values)
        {
            throw new FailException("SetSingle not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new FailException("SetString not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values)
        {
            throw new FailException("SetUInt16 not allowed on ACRNEMA Root object");
        }

        void IDataObjectWriteAccess.SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values)
        {
            throw new FailException("SetUInt32 not allowed on ACRNEMA Root object");
        }
        #endregion
}
}
