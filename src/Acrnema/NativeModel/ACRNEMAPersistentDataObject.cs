using System;

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel
{
    /// <summary>
    /// An ACRNEMA Persistent Data Object represents data that is persistently stored in the
    /// Local Storage.  Local Storage is presented using the ACRNEMA MOD semantics where 
    /// images are treated as read-only images.
    /// </summary>
    /// <remarks>
    /// ACRNEMA Persistent data objects are hierarchicial data objects.
    /// </remarks>     
    public class ACRNEMAPersistentDataObject : HierarchicalDataObject, IPersistentDataObject, IHierarchicalDataObject, IDataObject
    {
        private IDataRepository dataRepository;

        private string dataROID;

        /// <summary>
        /// Reference to the Parent ROID
        /// </summary>
        private string parentROID;

        /// <summary>
        /// ACRNEMAPersistentDataObject Constructor
        /// </summary>
        public ACRNEMAPersistentDataObject() :
        base()
        {
        }

        /// <summary>
        /// Initialize this persistent data object.  This method is called by the Data Repository
        /// Connection.
        /// </summary>
        /// <param name="dataObjectType">An ObjectType is a categorization of the DataObject.
        /// Each ObjectType must be defined in the Information Model. </param>
        /// <param name="dataDictionary">Data Dictionary.</param>
        /// <param name="repository">AccessDataRepository.</param>
        /// <param name="roid">Root ID.</param>
        public virtual void Init(string dataObjectType, IDataDictionary dataDictionary, IDataRepository repository, string roid)
        {
            // The base initialisation with the object type and dictionary runs first. The
            // repository and ROID are then stored for the ROID and Repository accessors.
            Init((IPkgDataObject)this, dataObjectType, dataDictionary);

            dataRepository = repository;
            dataROID = roid;
        }

        #region Implementation of IPersistentDataObject

        /// <summary>
        /// The Root ID (ROID) is unique within a particular Data Repository Connection. 
        /// Only certain objects, such as a patient object have a ROID.  Objects that do not have
        /// ROIDs occur within the context of their containing object, i.e., Resource.
        /// See the Information Model for a definition of which objects can have ROID.
        /// </summary> 
        public virtual string ROID
        {
            get
            {
                // This may be null when the object was initialised without a ROID. ToString
                // handles that case.
                return dataROID;
            }
        }

        /// <summary>
        /// Load the persistent data object.  Nothing is done here; the object is loaded
        /// when it is accessed (AccessObject) from within the repository connection.
        /// </summary>
        public virtual void Load()
        {
            // Do Nothing
        }

        /// <summary>
        /// Force Load the persistent data object from the persistent storage.
        /// </summary>
        /// <exception cref="FailException">Always thrown; not supported.</exception>
        public virtual void ForceLoad()
        {
            throw new FailException("Method 'ForceLoad' not supported yet.");
        }

        /// <summary>
        /// Save the persistent data object.
        /// </summary>
        /// <exception cref="FailException">Always thrown; not supported.</exception>
        public virtual void Save()
        {
            throw new FailException("Method 'Save' not supported yet.");
        }

        /// <summary>
        /// Gets the ParentROID.
        /// </summary>
        public virtual string ParentROID
        {
            get
            {
                // The parent's ROID is looked up on first use and cached. After that it is not
                // refreshed, even if the parent changes, and it stays null while there is no
                // parent.
                if ((this.parentROID == null) && (this.parent != null))
                {
                    // The parent must implement IPersistentDataObject, or this cast throws.
                    this.parentROID = ((IPersistentDataObject)this.parent).ROID;
                }

                return this.parentROID;
            }
        }

        /// <summary>
        /// Gets the Repository referenced by this.
        /// </summary>
        internal virtual IDataRepository Repository
        {
            get
            {
                return this.dataRepository;
            }
        }

        #endregion

        /// <summary>
        ///  Print Function
        /// </summary>
        /// <returns>String value of Object</returns>
        public override string ToString()
        {
            if (dataROID != null)
            {
                // The ROID is anonymised because this text can end up in logs and it may carry
                // patient information.
                return "ROIDValue=\"" + PatientAnonymization.AnonymizePatientInfoForDeployment(dataROID) + "\"";
            }
            else
            {
                return "ROIDValue=null";
            }
        }
    }
}
