/*
 * Provides the top node of a DICOM data hierarchy that wraps the root of a native repository
 * connection. Once Init has stored the DORLELIO and native connections, Children builds a list of
 * patient decorators around the native root's children and caches it. It copies the full-access,
 * split-series and native-connection settings into each decorator, and under the study root query
 * model it regroups them. The root carries no attributes: read members return empty values, and
 * the typed getters and all write members throw FailException. The IDataObject initialisers refuse
 * to run. Its ROID is built from the native root's ROID.
 */
using System;
using System.Collections;
using System.Text;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using BrokerFactory = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary>
	/// Serializable and derived from MarshalByRefObject, so remoting passes the root by reference
	/// instead of copying it.
	/// </summary>
	[Serializable]
	public class PMSDICOMRootDataObject : MarshalByRefObject, IRootDataObject, IPersistentDataObject, IHierarchicalDataObject, IViewMode, IDataObjectReadAccess, IDataObject, ISplitMixedSeries
	{
		/// <summary>
		/// Connection whose data dictionary, when it offers one, is handed to the patient
		/// decorators and to the study root composition.
		/// </summary>
		private IDataRepositoryConnection dorlelioConnection;
		/// <summary>
		/// Connection whose root supplies the patients, the child count and the ROID; must be set
		/// through Init before any of those members is read.
		/// </summary>
		private IDataRepositoryConnection nativeConnection;
		private IBroker contextBroker;
		/// <summary>
		/// Cache for Children; once built it is returned as is, so settings changed later do not
		/// reach decorators that already exist.
		/// </summary>
		private IList rootChildren;
		/// <summary>
		/// Can only turn true while fullAccessProvider is non-null, and is reset to false when the
		/// provider is set to null.
		/// </summary>
		private bool modeFullAccess;
		protected internal IDataAccess fullAccessProvider;
		/// <summary>
		/// Set by the first Init; blocks a second Init and blocks setting FullAccessProvider before
		/// the connections exist.
		/// </summary>
		private bool rootInitialized;
		private bool splitMixedSeries;

		#region Constructors
		public PMSDICOMRootDataObject()
		{
            this.contextBroker = BrokerFactory.GetBroker("DORLELIO_DICOM");
		}
        #endregion

        #region IRootDataObject Members

        /// <summary>
        /// Accepts the connections once; a second call throws FailException, so the connections
        /// never change after the first successful call.
        /// </summary>
        public virtual void Init(IDataRepositoryConnection theDorlelioConnection
			                   , IDataRepositoryConnection theNativeConnection)
		{
			if (rootInitialized)
			{
				throw new FailException("Root object is already initialized with Repository connections!");
			}

            this.dorlelioConnection = theDorlelioConnection;
            this.nativeConnection = theNativeConnection;
			this.rootInitialized = true;
		}
        #endregion

        #region IViewMode Members

        public virtual IDataAccess FullAccessProvider
        {
            set
            {
                if (!this.rootInitialized)
                {
                    throw new FailException("Root object is not initialized with Repository connections!");
                }
                // The provider is stored first. A null value also forces full-access mode off,
                // while a non-null value leaves the mode as it was, so ModeFullAccess still has to
                // be set afterwards.
                this.fullAccessProvider = value;
                if (null == this.fullAccessProvider)
                {
                    // If this is set to null then Set FullAccessMode to false
                    this.modeFullAccess = false;
                }
            }
        }
        #endregion

        #region ISplitMixedSeries Members

        public bool SplitMixedSeries
        {
            set { this.splitMixedSeries = value; }
            get { return this.splitMixedSeries; }
        }

        /// <summary>
        /// Always reports a non-mixed series, and assignments are ignored.
        /// </summary>
        public bool IsMixedSeries
        {
            get { return false; }
            set { }
        }

        public virtual IList LoadMixedSeries()
        {
            return null;
        }
        #endregion

        #region IDataObject Members

        /// <summary>
        /// Both IDataObject initialisers refuse, because the root is set up only through the
        /// connection-based Init.
        /// </summary>
        public virtual void Init(string dataObjectType)
        {
            throw new Zentevik.EvvaVex.Public.Exceptions.FailException("Already initialized");
        }

        public virtual void InitFrom(IDataObject dataObject)
        {
            throw new Zentevik.EvvaVex.Public.Exceptions.FailException("Already initialized");
        }

        /// <summary>
        /// Case-insensitive match, e.g. "ROOT" and "root" both return true while "Patient" returns
        /// false.
        /// </summary>
        public virtual bool IsKindOfType(string anObjectType)
        {
            return (String.Compare(anObjectType, "Root", true) == 0);
        }
        #endregion

        #region IDataObjectReadAccess Members

        public virtual int NumberOfAttributes
        {
            get { return 0; }
        }

        public virtual String Type
        {
            get { return "Root"; }
        }

        public virtual IList Attributes
        {
            get { return null; }
        }

        public virtual bool HasAttribute(uint tag)
        {
            return false;
        }

        public virtual uint[] AttributeTags
        {
            get { return null; }
        }

        public virtual IDataAttribute GetAttribute(uint tag)
        {
            return null;
        }

        public virtual IDataAttributeValue GetAttributeValue(uint tag)
        {
            return null;
        }
        #endregion

        #region IHierarchicalDataObject Members

        public virtual IHierarchicalDataObject Parent
        {
            get { return null; }
        }

        public virtual int NumberOfChildren
        {
            // Counts the native root's children directly, except under the study root model, where
            // the regrouped Children list is counted.
            get
            {
                if (this.nativeConnection is IDICOMQueryModels && ((IDICOMQueryModels)this.nativeConnection).IsStudyRootModelActive)
                {
                    return this.Children.Count;
                }
                return this.nativeConnection.Root.NumberOfChildren;
            }
        }

        /// <summary>
        /// Only "Patient" in any case maps to the child count; every other type reports 0, matching
        /// GetChildrenOfType, which returns null for it.
        /// </summary>
        public virtual int GetNumberOfChildrenOfType(String dataObjectType)
        {
            if (String.Compare(dataObjectType, "Patient", true) == 0)
            {
                return this.NumberOfChildren;
            }
            return 0;
        }

        public virtual IList Children
        {
            get
            {
                // After the first call the cached list is returned, so the native root's children
                // are read only once per object.
                if(this.rootChildren != null)
                {
                    return this.rootChildren;
                }
                // Retrieve the list of patients 
                IOrderedCollection patientChildren = Factory.CreateIOrderedCollection();

                // A null result leaves resultCount at 0, which yields an empty child list rather
                // than an exception.
                IList nativePatientResults = nativeConnection.Root.Children;


                // Remains null when the DORLELIO connection offers no dictionary; the decorators then
                // receive null.
                IDataDictionary _dataDictionary = null;

                if(dorlelioConnection is IGetDataDictionary)
                {
                    _dataDictionary = ((IGetDataDictionary)this.dorlelioConnection).Dictionary;
                }

                // Whether to show all tags or just query tags in results.
                bool showAllTags = true;
                bool isStudyRootModelActive = false;

                // Query-model connections show only query tags; the study root flag read here
                // decides the regrouping after the loop.
                if(this.nativeConnection is IDICOMQueryModels)
                {
                    // show just query tags for query model connections
                    showAllTags = false;

                    isStudyRootModelActive = ((IDICOMQueryModels)this.nativeConnection).IsStudyRootModelActive;
                }
                int resultCount = 0;
                if(nativePatientResults != null)
                {
                    resultCount = nativePatientResults.Count;
                }

				for(int i=0; i < resultCount ;i++)
				{
					// Each native child is cast to IPersistentDataObject and wrapped in a
					// decorator together with the dictionary, which may be null.
					IPersistentDataObject nativePatient = (IPersistentDataObject)nativePatientResults[i];
                    PMSDICOMPersistentDataObjectDecorator dorlelioPatient = new PMSDICOMPersistentDataObjectDecorator(_dataDictionary, nativePatient);

                    dorlelioPatient.FullAccessProvider = this.fullAccessProvider;
                    dorlelioPatient.ModeFullAccess = this.modeFullAccess;

                    dorlelioPatient.SplitMixedSeries = this.splitMixedSeries;
                    // set native connection so that attribute value can be loaded
					dorlelioPatient.SetNativeConnection(nativeConnection);

                    // set tags to show - all or just query tags.
                    dorlelioPatient.ShowAllTags = showAllTags;

					// Each decorator's Parent is this root, whose own Parent is null, so upward
					// walks end here.
					dorlelioPatient.Parent = this;

					((IList)patientChildren).Add(dorlelioPatient);
				}
                // Under the study root model the flat decorators go to
                // PIIMUtils.ComposePatientsAboveStudyRootModel with the same dictionary,
                // connections and access settings, and its result is cached in place of the flat
                // list.
                if (isStudyRootModelActive)
                {
                    rootChildren = PIIMUtils.ComposePatientsAboveStudyRootModel(patientChildren, dorlelioConnection, _dataDictionary, nativeConnection, modeFullAccess, fullAccessProvider, "PATIENT");
                }
                else
                {
                    rootChildren = (IList)patientChildren;
                }
				return this.rootChildren;
			}
		}

        public virtual IList GetChildrenOfType(String dataObjectType)
        {
            if (String.Compare(dataObjectType, "Patient", true) == 0)
            {
                return Children;
            }
            return null;
        }
        #endregion

        #region IPersistentDataObject Members

        public virtual string ROID
		{
			get
			{
                StringBuilder bldr = new StringBuilder();
				// The native root must implement IPersistentDataObject for this cast; e.g. a
				// native ROID of "N1" yields "ROOT+N1".
				String nativeROID = ((IPersistentDataObject)nativeConnection.Root).ROID;
                bldr.Append("ROOT");
				bldr.Append("+");
				bldr.Append(nativeROID);

                return bldr.ToString();
			}
		}

		/// <summary>
		/// Load and ForceLoad do nothing, because the root has no attributes and its children are
		/// built on demand by Children.
		/// </summary>
		public virtual void Load()
		{

		}

		public virtual void ForceLoad()
		{

		}

		/// <summary>
		/// The root cannot be persisted; any call throws FailException.
		/// </summary>
		public virtual void Save()
		{
			throw new FailException("Save not allowed on PMSDICOM Root object");
		}

		public virtual String ParentROID
		{
			get { return null; }
		}

        /// <summary>
        /// Assignments are ignored while no full access provider is set, so FullAccessProvider must
        /// be set first for a true value to take effect.
        /// </summary>
        public virtual bool ModeFullAccess
        {
            get { return this.modeFullAccess; }
            set
            {
                // Set ModeFullaccess only if the FullAccessObject is there.
                if (null != this.fullAccessProvider)
                {
                    this.modeFullAccess = value;
                }
            }
        }
        #endregion

        #region IDataAccess Members
        /// <summary>
        /// Each typed getter throws FailException for any tag, since the root has no attribute
        /// values to read.
        /// </summary>
        public virtual byte[] GetByte(uint tag)
		{
			throw new FailException("GetByte method not implemented");
		}

		public virtual short[] GetInt16(uint tag)
		{
			throw new FailException("GetInt16 method not implemented");
		}

		public virtual ushort[] GetUInt16(uint tag)
		{
			throw new FailException("GetUInt16 method not implemented");
		}

		public virtual int[] GetInt32(uint tag)
		{
			throw new FailException("GetInt32 method not implemented");
		}

		public virtual uint[] GetUInt32(uint tag)
		{
			throw new FailException("GetUInt32 method not implemented");
		}

		public virtual long[] GetInt64(uint tag)
		{
			throw new FailException("GetInt64 method not implemented");
		}

		public virtual float[] GetSingle(uint tag)
		{
			throw new FailException("GetSingle method not implemented");
		}

		public virtual double[] GetDouble(uint tag)
		{
			throw new FailException("GetDouble method not implemented");
		}

		public virtual String[] GetString(uint tag)
		{
			throw new FailException("GetString method not implemented");
		}

		public virtual String[] GetDataROID(uint tag)
		{
			throw new FailException("GetDataROID method not implemented");
		}

		public virtual IDataObject[] GetDataObject(uint tag)
		{
			throw new FailException("GetDataObject method not implemented");
		}

		public virtual IBulkData[] GetBulkData(uint tag)
		{
			throw new FailException("GetBulkData method not implemented");
		}
        #endregion

        #region Members the data-object interfaces also ask for
        // The root holds no attributes: it is read through Children only and nothing is written on it.
        IHierarchicalDataObject IHierarchicalDataObject.Parent
        {
            // Reads return the public Parent, which is null; assigning a parent throws.
            get { return Parent; }
            set { throw new FailException("Parent not allowed on PMSDICOM Root object"); }
        }

        /// <summary>
        /// Reports -1 as the representation of any tag, for both the DORLELIO and the DICOM form.
        /// </summary>
        int IDataObjectReadAccess.GetDORLELIORepresentation(uint tag)
        {
            return -1;
        }

        int IDataObjectReadAccess.GetDICOMRepresentation(uint tag)
        {
            return -1;
        }

        /// <summary>
        /// Indexer reads give null for any tag; writes throw.
        /// </summary>
        object IDataObject.this[uint tag]
        {
            get { return null; }
            set { throw new FailException("Write not allowed on PMSDICOM Root object"); }
        }

        int IDataAttributeValue.NrOfElements
        {
            // The root counts as a single element when treated as an attribute value.
            get { return 1; }
        }

        /// <summary>There is one root per connection: equal only to itself.</summary>
        CompareResult IDataAttributeValue.Compare(IDataAttributeValue compareValue)
        {
            // Reference identity only, so two roots built over the same connections still compare
            // NotEqual.
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        void IDataAttributeValue.InitFrom(IDataAttributeValue dataAttributeValue)
        {
            throw new FailException("Object is already initialized");
        }

        /// <summary>
        /// Each write-access member throws FailException, leaving the root unchanged.
        /// </summary>
        void IDataObjectWriteAccess.RemoveTag(uint tag)
        {
            throw new FailException("RemoveTag not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[] values)
        {
            throw new FailException("SetBulkData not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values)
        {
            throw new FailException("SetByte not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[] values)
        {
            throw new FailException("SetDataObject not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new FailException("SetDataROID not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values)
        {
            throw new FailException("SetDouble not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values)
        {
            throw new FailException("SetInt16 not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values)
        {
            throw new FailException("SetInt32 not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values)
        {
            throw new FailException("SetInt64 not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values)
        {
            throw new FailException("SetSingle not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new FailException("SetString not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values)
        {
            throw new FailException("SetUInt16 not allowed on PMSDICOM Root object");
        }

        void IDataObjectWriteAccess.SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values)
        {
            throw new FailException("SetUInt32 not allowed on PMSDICOM Root object");
        }
        #endregion
    }
}
