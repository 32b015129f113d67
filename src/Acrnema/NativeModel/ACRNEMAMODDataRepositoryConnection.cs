using System;
using System.Collections;
using System.Globalization;
using System.IO;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel
{
    /// <summary>
    /// Data Repository Connection implementation for Native Model
    /// Repository for ACR-NEMA MOD Access Native Model.
    /// </summary>
    public class ACRNEMAMODDataRepositoryConnection : IDataRepositoryConnection, IACRNEMADataRepositoryConnection, IDataAccess, IEject,
                                                      IGetDataDictionary, ISetDictionary, Zentevik.EvvaVex.Private.Interfaces.Utilities.IConfiguration, IACRNEMAMedia,
                                                      IGetVolumeLabel
                                                                
    {
        /// <summary>
        /// ROOT ROID.
        /// </summary>
        public const string acrnemarootroid = "<ACRNEMA-ROOT>";

        /// <summary>
        /// ROOT Object Type.
        /// </summary>
        public const string acrnemarootobjecttype = "ROOT";

        private IDataRepository dataRepository;

        private IACRNEMAConnection acrnemaMODConnection;

        private IPersistentDataObject root;
        private IDataObject configurationData;
        private IDataDictionary dataDictionary;
        private Broker contextBroker;

        /// <summary>
        /// ACRNEMAMODDataRepositoryConnection constructor
        /// </summary>
        public ACRNEMAMODDataRepositoryConnection()
        {            
            // Every connection shares the broker named "ACRNEMA_MOD", so the objects it creates
            // come from that one context.
            this.contextBroker = Broker.GetBroker("ACRNEMA_MOD");
        }

        #region IDataRepositoryConnection Members

        /// <summary>
        /// Gets a Data Repository.
        /// </summary>
        public virtual IDataRepository DataRepository
        {
            get
            {
                return dataRepository;
            }
        }

        /// <summary>
        /// Initialize this.
        /// </summary>
        /// <param name="repository">Data Repository</param>
        /// <param name="connection">MOD Connection</param>
        public virtual void Init(IDataRepository repository, IACRNEMAConnection connection)
        {
            // Init must run before any access. Until a connection is supplied, Root, AccessObject,
            // Eject, MediaLoad and VolumeLabel all throw.
            dataRepository = repository;
            acrnemaMODConnection = connection;
        }

        /// <summary>
        /// Gets Root of this Repository
        /// </summary>
        public virtual IHierarchicalDataObject Root
        {
            get
            {
                // A closed or never-initialised connection is refused here, before a root object
                // is built around a null connection.
                if (acrnemaMODConnection == null)
                {
                    throw new FailException("Invalid MOD Repository");
                }

                // The root is built once and then cached. It takes the dictionary set at that
                // moment, so a later Dictionary assignment does not reach the existing root.
                if (root == null)
                {
                    // The root must be initialised with its fixed type and ROID and given the
                    // connection before it is returned, because its children are read through that
                    // connection.
                    root = (IPersistentDataObject)DataItemsFactoryUtil.CreateIHierarchicalDataObject(contextBroker);
                    ((IPersistentDataObjectInit)root).Init(acrnemarootobjecttype, dataDictionary, acrnemarootroid);
                    ((IACRNEMADataObject)root).MODConnection = acrnemaMODConnection;
                }

                return root;
            }
        }

        /// <summary>
        /// Close the Repository Connection 
        /// </summary>
        public virtual void CloseRepositoryConnection()
        {
            // Closing twice throws instead of releasing the shared connection a second time.
            if (acrnemaMODConnection == null)
            {
                throw new FailException("Repository Already closed");
            }

            // SubRef gives up this repository's share of the connection. Clearing the field makes
            // every later call take the closed-repository path.
            acrnemaMODConnection.SubRef();
            acrnemaMODConnection = null;
            GarbageCollector.SuggestGC();
        }

        /// <summary>
        /// Fetch a Data Object, using a given roid, from DataRepositoryConnection.
        /// </summary>
        /// <param name="roid">Root ID of the Data Object to be accessed.  If the
        /// roid is the root ROID, then return the root hierarchical data object.</param>
        /// <returns>A persistent data object.</returns>
        /// <exception cref="NotPresentException">  Thrown if an error occurs while reading
        /// the requested data object from the media.</exception>
        public virtual IPersistentDataObject AccessObject(string roid)
        {
            // if connection is closed, the repository cannot be accessed.
            if (acrnemaMODConnection == null)
            {
                throw new FailException("Invalid MOD Repository");
            }

            IPersistentDataObject dataobject = null;
            IPersistentDataObject MediaObject = null;
            IList mediaChildren = null;
            IList MediaComponents = null;
            int Pkey = 0;
            int Okey = 0;

            // The ROID is matched in this order: the exact root ROID, then the "<PKey>" prefix,
            // then the "<OKey>" prefix. Anything else is read from the media.
            if (roid.Equals(acrnemarootroid))
            {
                dataobject = (IPersistentDataObject)this.Root;
            }
            else if (roid.StartsWith("<PKey>")) // where 'P' key holds top-level media objects (works for CD).
            {
                mediaChildren = this.Root.Children;
                // With "<PKey>3" the only number is 3, so the fourth child of the root is
                // returned. An index past the children count throws from the list indexer.
                Pkey = this.GetIndex(roid, 1);
                dataobject = (IPersistentDataObject)mediaChildren[Pkey];
            }
            else if (roid.StartsWith("<OKey>")) //Just Used for nested components
            {
                mediaChildren = this.Root.Children;
                // For an "<OKey>" ROID the second number selects the top-level child and the first
                // number selects the component inside it. For example, "<OKey>4+<PKey>1" gives
                // child 1, component 4.
                Pkey = this.GetIndex(roid, 2);      // get parent component and fetch the nested component based on okey..
                MediaObject = (IPersistentDataObject)mediaChildren[Pkey];
                MediaComponents = ((IHierarchicalDataObject)MediaObject).Children;
                Okey = this.GetIndex(roid, 1);
                dataobject = (IPersistentDataObject)MediaComponents[Okey];
            }
            else
            {
                // attempt to read the object from the repository...
                dataobject = (IPersistentDataObject)DataItemsFactoryUtil.CreateIPersistentDataObject(contextBroker);
                ((IPkgDataObject)dataobject).Init("CompositeDataObject", dataDictionary);

                try
                {
                    ((IMODDataObjectURLInput)acrnemaMODConnection).ReadDataObject(roid, (IDataObjectModify)dataobject);
                }
                catch (IOException ex)
                {
                    // The ROID is anonymised before it goes into the log and the exception text,
                    // because a ROID can carry patient information.
                    Log.LogNonRecoverableError(LogEvent.unknown, "Data Object with ROID "
                                                + PatientAnonymization.AnonymizePatientInfoForDeployment(roid)
                                                + " does not exist in the repository", ex);
                    // Only IOException is turned into NotPresentException. Other exceptions from
                    // the read pass through unchanged.
                    throw new NotPresentException("Data Object with ROID " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) 
						                        + " does not exists in the repository", ex); 
                }
            }
            return dataobject;
        }

        /// <summary>
        /// Fetch a Series of Data Objects, using given roid's, from DataRepositoryConnection.
        /// </summary>
        /// <param name="roidCltn">Collection of Root IDs of Data Object's to be accessed.</param>
        /// <returns>Returns ICollection of persistent data objects accessed</returns>
        /// <exception cref="NotPresentException">  Thrown if an error occurs while reading
        /// a requested data object from the media.</exception>
        public virtual IList AccessObjects(IList roidCltn)
        {
            int iLen = roidCltn.Count;
            // Results keep the input order. The first ROID that fails aborts the whole call, so no
            // partial list is returned.
            OrderedCollection objCollection = new OrderedCollection(iLen);

            for (int iIter = 0; iIter < iLen; iIter++)
            {
                objCollection.Add(this.AccessObject((string)roidCltn[iIter]));
            }

            return objCollection;
        }

        #endregion

        #region IEject Members

        /// <summary>
        /// Eject the current media.
        /// </summary>
        public virtual void Eject()
        {
            // Unlike CanEject, which reports false on a closed repository, this throws
            // IOException.
            if (acrnemaMODConnection != null)
            {
                ((IEject)acrnemaMODConnection).Eject();
            }
            else
            {
                throw new IOException("Invalid MOD Repository");
            }
        }

        /// <summary>
        /// Check, if the current media can be ejected.
        /// </summary>
        /// <returns>True, if media can be ejected.</returns>
        public virtual bool CanEject()
        {
            // Short-circuit evaluation keeps a closed repository from casting a null connection.
            return (acrnemaMODConnection != null) && ((IEject)acrnemaMODConnection).CanEject();
        }

        /// <summary>
        /// disc load/refresh for ACR-NEMA media.
        /// </summary>
        public virtual void MediaLoad()
        {
            if (acrnemaMODConnection != null)
            {
                ((IEject)acrnemaMODConnection).MediaLoad();
            }
            else
            {
                throw new IOException("Invalid MOD Repository");
            }
        }

        #endregion

        #region IGetDataDictionary Members

        /// <summary>
        /// Gets Information Model Id and Version Id of the opened Data Repository Connection.
        /// </summary>
        public virtual string DataDictionaryIdVersion
        {
            get
            {
                // Dictionary must be set before these getters are used, or the null field throws.
                return dataDictionary.DataDictionaryIdVersion;
            }
        }

        /// <summary>
        /// Gets Information Model Id and Issuer Id of the opened Data Repository Connection.
        /// </summary>
        public virtual string DataDictionaryIdIssuer
        {
            get
            {
                return dataDictionary.DataDictionaryIdIssuer;
            }
        }

        /// <summary>
        /// Gets Information Model Id and Modality of the opened Data Repository Connection.
        /// </summary>
        public virtual string DataDictionaryIdModality
        {
            get
            {
                return dataDictionary.DataDictionaryIdModality;
            }
        }

        #endregion

        #region Information

        /// <summary>
        /// Gets or sets the Data Dictionary of the opened Data Repository Connection.
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            get
            {
                return dataDictionary;
            }

            set
            {
                dataDictionary = value;
            }
        }

        #endregion Information

        #region New ConfigurationSettings implementation based on DSS : ACRNEMAMODDataRepositoryConnection interface

        /// <summary>
        /// Gets or sets the configuration data.
        /// </summary>
        public virtual IDataObject ConfigurationData
        {
            get
            {
                return this.configurationData;
            }

            set
            {
                this.configurationData = value;
            }
        }

        #endregion New ConfigurationSettings implementation based on DSS : ACRNEMAMODDataRepositoryConnection interface

        #region IGetVolumeLabel Members

        /// <summary>
        /// Get Volume Label.
        /// </summary>
        public virtual string VolumeLabel
        {
            get
            {
                if (acrnemaMODConnection != null)
                {
                    // A connection without volume-label support yields the placeholder "<unknown>"
                    // instead of failing.
                    if (acrnemaMODConnection is IGetVolumeLabel)
                    {
                        return ((IGetVolumeLabel)acrnemaMODConnection).VolumeLabel;
                    }
                    else
                    {
                        return "<unknown>";
                    }
                }
                else
                {
                    throw new IOException("Invalid MOD Repository");
                }
            }
        }
        #endregion
        #region Helper Methods

        /// <summary>
        /// Takes the ROID, splits the ROID in to two parts and gets the index for fetching the object
        /// Split takes the argument, splits and trims that each char as a individual string so the operations are accordingly.
        /// </summary>
        /// <param name="roid">ROID passed in AccessObject</param>
        /// <param name="whichIndex">whether to get the first (1) or the second (2) index.</param>
        /// <returns>the requested index within the ROID.</returns>
        /// <remarks>
        /// <example>
		/// Split takes <PKey>0 +Okey0+okey1 and returns array containing the following elements 
		/// output:
		/// rest[0] = "" 
		/// rest[1] = "" 
		/// rest[2] = "PKey" 
		/// rest[3] = "" 
		/// rest[4] = "" 
		/// rest[5] = "" 
		/// rest[6] = "" 
		/// rest[7] = "" 
		/// rest[8] = "" 
		/// rest[9] = "0" 
		/// ..... 
		/// ..... 
		/// rest[14] = "" 
		/// rest[15] = "Okey" 
		/// rest[16] = "" 
		/// rest[17] = "" 
		/// rest[18] = "" 
		/// rest[19] = "" 
		/// rest[20] = "" 
		/// rest[21] = "" 
		/// rest[22] = "" 
		/// rest[23] = "0" 
		/// ....... 
		/// ....... 
		/// rest[28] = "" 
		/// rest[29] = "Okey" 
		/// rest[30] = "" 
		/// rest[31] = "" 
		/// rest[32] = "" 
		/// rest[33] = "" 
		/// rest[34] = "" 
		/// rest[35] = "" 
		/// rest[36] = "" 
		/// rest[37] = "1" 
		/// ....... 
		/// ....... 
		/// rest[42] = "" 
        /// </example>
        /// </remarks>
        private int GetIndex(string roid, int whichIndex)
        {
            // Split uses each character of this string as a separator, not the whole tokens. Only
            // the digits between them survive as non-empty pieces.
            string st = "<PKey>+<OKey>";
            char[] charArry = st.ToCharArray();
            string[] rest = roid.Split(charArry);
            string[] results = new string[rest.Length];
            int i = 0, j = 0;

            for (; i < rest.Length; i++)
            {
                // Empty pieces are dropped, so results[0] and results[1] are the first and second
                // numbers in the ROID, in order.
                if (0 != String.CompareOrdinal(rest[i], ""))
                {
                    results[j++] = rest[i];
                }
            }

            if (results.Length > 0)
            {
                if (whichIndex == 1)
                {
                    // The ROID must contain at least whichIndex numbers. Otherwise the slot is
                    // null and int.Parse throws. The invariant culture keeps parsing independent
                    // of the machine locale.
                    return int.Parse(results[0], CultureInfo.InvariantCulture);
                }
                else if (whichIndex == 2)
                {
                    return int.Parse(results[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new FailException("index passed is not supported by MOD");
                }
            }

            return 0;
        }
        #endregion
    }
}
