using System;
using System.Globalization;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>This class encapsulates the functionality to retrieve a object
    /// from a network copy service  class user (SCU).
    /// </summary>
	public class PMSDICOMMoveSCPController : IDICOMPMSController, IMoveSCP, ISetHierarchicalCache
	{		
		/// <inheritdoc />
		virtual public void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config)
		{
			dorlelioRepository = dorlelioLevel;
			dorlelioDataDictionary = dataDictionary;
			nativeRepository = nativeLevel;
			nativeReposConnection = nativeConnection;
			configurationData = config;
		}

		/// <summary>Gets the SOPInstanceUIDs for the proper instances to match the MOVE request.
		/// </summary>
		/// <param name="theQueryExpressionFactory">A factory to answer a queryExpression.</param>
		/// <param name="theQueryItemsFactory">Theses are the items to match the query request.</param>
		/// <param name="dataQueryEvaluate">The service evaluate side of the query request.</param>
		/// <returns>The IDs which are obtained from IPMSQuery.</returns>
		virtual public IDataROIDArray GetROIDS(IDataQueryExpressionFactory theQueryExpressionFactory, IDataQueryItemsFactory theQueryItemsFactory, IDataQueryEvaluate dataQueryEvaluate)
		{
			// -NOTE: We can't allow database oriented requests, and in fact we cannot produce
			// anything but SOPInstance 
			// level Image uids. This is an artifact of the retrieval protocol, we shouldn't
			// permit anything witihn the cache that could fail this retrieval.
			//
			// At the moment though, we're saying that the level of query request
			// is the level of object we're seeking. that is, Study, Series or Image. Patient queryExpression.. If set
			// to Study, and the Study Image Object contains SOPInstanceUIDs, that's the way
			// we interpret it.

			queryExpressionFactory = theQueryExpressionFactory;
			queryItemsFactory = theQueryItemsFactory;
			// This pulls the next request from the native connection and resets retrieveLevel. It
			// must run before retrieveLevel or moveRequest is read below.
			GetMoveRequest();
			// When the request has no patient ID (tag 0010,0020), the cache is searched under
			// ANYROOT. Otherwise moveRootModel keeps its previous value.
			string patientId = DAIUtil.GetStringValue(moveRequest, 0x00100020);
			if (String.IsNullOrWhiteSpace(patientId))
				moveRootModel = ANYROOT;
			IList theCacheObjects = null;
			string roid = null;
			IDataROIDArray imageROIDS = DataItemsFactoryUtil.CreateIDataROIDArray((Broker)null);

			// The key read is the one for the requested level, so a Study move reads the Study
			// key.
			string tag = DAIUtil.GetStringValue(moveRequest, HierarchicalCacheConstants.keysForLevel[retrieveLevel]);

			// A backslash separates values in a multi-valued DICOM string. Each value is looked up
			// in the cache on its own.
			if (0<=tag.IndexOf(@"\"))
			{
			    string[] tagArray= tag.Split('\\');
                int arrayLen = tagArray.Length;
                IDataObject newMoveRequest = DataItemsFactoryUtil.CreateIDataObject((Broker)null);
                // The lookup works on a copy, so the pulled request itself stays unchanged for
                // later use.
                newMoveRequest.InitFrom(moveRequest);
                ((IPkgDataObject)newMoveRequest).CopyFrom(moveRequest);

                string value = null;
                
                IList roids = new ArrayList(3);
			    for (int index= 0; index < arrayLen; index++)
			    {
			        value = tagArray[index];
			        if (value != null)
			        {
			            ((IDataObjectWriteAccess)newMoveRequest).SetString(HierarchicalCacheConstants.keysForLevel[retrieveLevel], 0x000F, retrieveLevel == 0? 0x0A : 0x15, new string[] { value });
	                    theCacheObjects = cache.GetCacheObjectsByKey(newMoveRequest, retrieveLevel, moveRootModel);
			        
			            for (int imageIndex=0; imageIndex < theCacheObjects.Count; imageIndex++)
				        {
					        roid = ((IPersistentDataObject) theCacheObjects[imageIndex]).ROID;
					        roids.Add(roid);
				        }
			        }
			    }
    
 				// The size of the ROID array is known only after all lookups, so it is filled from
 				// the list afterwards.
 				imageROIDS.Init(roids.Count);
                for(int index=0; index<roids.Count; index++)
                {
                    imageROIDS[index] = (string)roids[index];
                }
			}
			else
			{
			    // With a single value the request is used as it is, and the result size is known
			    // up front.
			    theCacheObjects = cache.GetCacheObjectsByKey(moveRequest, retrieveLevel, moveRootModel);
                imageROIDS.Init(theCacheObjects.Count);
		        for (int imageIndex=0; imageIndex < theCacheObjects.Count; imageIndex++)
			    {
				    roid = ((IPersistentDataObject) theCacheObjects[imageIndex]).ROID;
				    imageROIDS[imageIndex] = roid;
			    }
			}

			return imageROIDS;
		}

		/// <summary>Gets the hierarchical UIDs according to retrieve level.
		/// </summary>
		/// <returns>The hierarchical UIDs.</returns>
		/// We use only the SOP Instance tag for retrieving. Because:
		///    Request creator may not fill the UID values correctly.
		///    If there are duplicates and one of those is saved to the FSS, the values for the other
		///       data object with same UID may be false.
		virtual public string[][] UIDS
		{
			get
			{
				//We use only the SOP Instance tag for retrieving. 
				GetMoveRequest();
				// There is one slot per hierarchy level. Slots for levels deeper than the retrieve
				// level stay null.
				string[][] hierarchicalUIDS= new string[HierarchicalCacheConstants.keysForLevel.Length][];
			    
			    string strUIDs = DAIUtil.GetStringValue(moveRequest, HierarchicalCacheConstants.keysForLevel[retrieveLevel]);
                string[] UIDArray;
                // The retrieve-level key may hold several UIDs. For example, "1.2\1.3" yields two
                // entries.
                UIDArray = strUIDs.Split(new Char[]{'\\'});
                int arrayLen = UIDArray.Length;
			    string[] newNewUID = null;
                newNewUID = new string[arrayLen];

                string value = null;
                
			    for (int index= 0; index < arrayLen; index++)
			    {
			        value = UIDArray[index];
			        newNewUID[index] = value;
			    }
 				hierarchicalUIDS[retrieveLevel] = newNewUID;

				for(int i=0; i < HierarchicalCacheConstants.keysForLevel.Length; i++)
				{
					// Each higher level gets its single UID repeated once per retrieve-level UID,
					// so every column across the levels forms one complete path.
					if (i<retrieveLevel)
					{
						strUIDs = DAIUtil.GetStringValue(moveRequest, HierarchicalCacheConstants.keysForLevel[i]);
                        string[] newUID = null;
                        newUID = new string[arrayLen];

						for (int index= 0; index < arrayLen; index++)
			            {
                            //Instance UID is multivalue, so the value will be repeated
                            //for each instance UID
                            newUID[index] = strUIDs;
			            }
						hierarchicalUIDS[i] = newUID;
					}
				}

				return hierarchicalUIDS;
			}
		}

		/// <summary>Sets the hierarchical cache.
		/// </summary>
		/// <value>The hierarchical cache.</value>
		virtual public IHierarchicalCache HierarchicalCache
		{
			set
			{
				cache = value;
			}
		}
		#region Private methods
		private void GetMoveRequest()
		{
			int handle;
			int status;
			// This consumes an object from the connection, so each call to GetROIDS or UIDS pulls
			// a new request.
			moveRequest = ((IDataSourceConnection)nativeReposConnection).PullObject(out handle, out status);
            
			retrieveLevel = 0;

			// Tag 0008,0052 is the Query/Retrieve Level. A null value is rejected with an
			// exception.
			string retrieveLevelString = DAIUtil.GetStringValue(moveRequest, 0x00080052);
            
			if (retrieveLevelString == null)
				throw new FailException("Query Retrieve level is null");

			// Matching ignores case. An unknown level string leaves retrieveLevel at 0, so it is
			// treated as Patient.
			if (String.Compare(retrieveLevelString,  "Patient", true, CultureInfo.InvariantCulture)==0)
				retrieveLevel = 0;

			if (String.Compare(retrieveLevelString,  "Study", true, CultureInfo.InvariantCulture)==0)
					retrieveLevel = 1;

			if (String.Compare(retrieveLevelString,  "Series", true, CultureInfo.InvariantCulture)==0)
					retrieveLevel = 2;

			if (String.Compare(retrieveLevelString,  "Image", true, CultureInfo.InvariantCulture)==0)
					retrieveLevel = 3;
		}		
		#endregion		
		/// <summary>The DORLELIO Level repository.
		/// </summary>
		private IDataRepository dorlelioRepository;
		/// <summary>The Native Level repository.
		/// </summary>
		private IDataRepository nativeRepository;
		/// <summary>The DORLELIO Level data dictionary object.
		/// </summary>
		private IDataDictionary dorlelioDataDictionary;
		/// <summary>The Native Level repository connection.
		/// </summary>
		private IDataRepositoryConnection nativeReposConnection;

		private IDataObject configurationData;

		private IDataQueryExpressionFactory queryExpressionFactory;
		private IDataQueryItemsFactory queryItemsFactory;
		
		private IDataObject moveRequest; // built in GetMoveRequest()
		private int retrieveLevel;       // built in GetMoveRequest()

		private IHierarchicalCache cache;
		private const int ANYROOT = 1;
		private int moveRootModel;
	}
}
