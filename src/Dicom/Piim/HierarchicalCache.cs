using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

  namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary>
	/// A simple data structure on which operations for storing 
	/// the query results and retriving the same is provided.
	/// </summary>
	public class HierarchicalCache : IHierarchicalCache
	{
		/// <summary>
		/// Creates an instance of the cache
		/// </summary>
		public HierarchicalCache()
		{
			// The root node holds no data object; it only owns the patient-level table, so every
			// lookup starts one level above the requested root.
			rootCache = new CacheEntry(null);
		}

#region IHierarchicalCache Members

		/// <summary>
		/// This method initializes the query factories which are to be used
		/// to instantiate the Query and Query Expression instances.
		/// </summary>
		/// <param name="expressionFactory">Query Expression Factory</param>
		/// <param name="queryItemsFactory">Factory which instantiates the query objects</param>
		/// <param name="dataQueryEvaluate">query evaluator</param>
		public virtual void Init(IDataQueryExpressionFactory expressionFactory, IDataQueryItemsFactory queryItemsFactory, IDataQueryEvaluate dataQueryEvaluate)
		{
			queryExpressionFactory = expressionFactory;
			externalQueryItemsFactory = queryItemsFactory;
			externalQueryEvaluate = dataQueryEvaluate;
		}

		/// <summary>
		/// This method stores the DataObjects which are a result of the
		/// Query in the Cache. The DataObjects are grouped together based
		/// on the hierarchy level.
		/// </summary>
		/// <param name="ordCollection">DataObjects which are to be cached</param>
		/// <param name="handleObject">DataObject which has the level and key</param>
		/// <param name="retrieveLevel">level of the DataObjects in the IOD Model</param>
		/// <param name="queryRootModel">Model of the Querying Level</param>
		public virtual void StoreCache(IList ordCollection, IDataObject handleObject, int retrieveLevel, int queryRootModel)
		{
			string keyValue;
			CacheEntry objectToCache;
            System.Collections.Hashtable cacheHashTable;

			if(LogEvent.hierarchicalCache.isOn)
			{
				Log.LogInfo(LogEvent.hierarchicalCache,"Storing the Query Results in the Hierarchical Cache");
			}
			//to obtain the entry in the Cache Tree whose child to be populated
			objectToCache = GetCacheEntry(handleObject, retrieveLevel-1, queryRootModel, false);
			if(objectToCache == null)
			{
				Failure("The Cache is not initialized");
			}

			cacheHashTable = objectToCache.Hashtable;

			for(int i=0; i<ordCollection.Count; ++i)
			{
				IDataObject queryResult = (IDataObject) ordCollection[i];
				// The Key attribute of the data object is obtained.
				// On rare occessions it could return a null, handling for
				// which is not considered as unavailability of the 
				// parent could crash the system
				keyValue = DAIUtil.GetStringValue(queryResult, HierarchicalCacheConstants.keysForLevel[retrieveLevel]);
				if(keyValue != null)
				{
					// Several results can share one key value, for example the same study found on
					// more than one medium; they are merged into one node instead of replacing it.
					if(cacheHashTable[keyValue] == null)
					{
						cacheHashTable[keyValue] = new CacheEntry(queryResult);
					}
					else
					{
						CacheEntry existingCacheEntry = (CacheEntry)cacheHashTable[keyValue];
						existingCacheEntry.AddDataObject(queryResult);
					}
				}
			}
		}

		/// <summary>
		/// retrieves all the patients from the Cache. 
		/// If the result is not already persent in the cache
		/// it queries the datasource.
		/// </summary>
		/// <returns>List of the Patient Records</returns>
		public virtual IList GetPatients(IDataQueryExpression queryExpression)
		{
			IDataQuery query = externalQueryItemsFactory.CreateDataQuery();
			if(queryExpression == null)
			{
				queryExpression = queryExpressionFactory.AlwaysTrue();
			}
			query.Expression = queryExpression;
			query.ObjectType = objTypeForLevel[(int)RootLevels.Patient];
			if(externalQueryEvaluate == null)
			{
				Failure("IDataQueryEvaluate is null");
			}
			return externalQueryEvaluate.Evaluate(query);
		}

		/// <summary>
		/// Retrieves the DataObjects of the same parent.
		/// </summary>
		/// <param name="handleObject">Parent Object Whose children are request to be retrieved</param>
		/// <param name="retrieveLevel">Level of the DataObjects whose children it is required to retrieve</param>
		/// <param name="queryRootModel">Model of the Root Query Level</param>
		/// <returns>Sibiling DataObjects</returns>
		public virtual IList GetCacheObjectsByKey(IDataObject handleObject, int retrieveLevel, int queryRootModel)
		{
			rootModel = queryRootModel;
			// Misses are filled by querying the repository, because queryWhenNotCached is always
			// true here.
			return GetCacheEntry(handleObject, retrieveLevel, queryRootModel, queryWhenNotCached).DataObjects;
		}

#endregion

		/// <summary>
		/// Retrieves the Cache entry for the level requested
		/// </summary>
		/// <param name="handleObject">DataObject providing the Key attribute</param>
		/// <param name="retrieveLevel">Level of the DataObject requested in the Cache Tree</param>
		/// <param name="rootLevel">Level of the Root of the Cache Tree</param>
		/// <param name="queryTarget">Flag indicating whether to Query for the Requested Object if not in the Cache</param>
		/// <returns>DataObject requested from the Cache</returns>
		private CacheEntry GetCacheEntry(IDataObject handleObject, int retrieveLevel, int rootLevel, bool queryTarget)
		{
			CacheEntry returnValue;
			Hashtable currentEntry;
			// Depth starts one below the root level so the first pass stands on rootCache itself
			// and skips the key lookup.
			int cacheDepth = rootLevel - 1;
			string treeKey;

			if(LogEvent.hierarchicalCache.isOn)
			{
				Log.LogInfo(LogEvent.hierarchicalCache,"Searching for the dataobject requested from the Cache");
			}
			returnValue = rootCache;
			currentEntry = null;
			// On a miss the depth is not advanced; the loop retries the same level after
			// QueryForObject has stored the results, and that call throws if nothing is found, so
			// the loop cannot spin forever.
			while(cacheDepth <= retrieveLevel)
			{
				if(cacheDepth >= rootLevel)
				{
					treeKey = DAIUtil.GetStringValue(handleObject, HierarchicalCacheConstants.keysForLevel[cacheDepth]);
					if(treeKey == null)
					{
						Failure("The query request does not have any value for theKey Attribute for the level "+
							objTypeForLevel[cacheDepth]);
					}
					returnValue = (CacheEntry) currentEntry[treeKey];
				}
				if (returnValue == null)
				{
					// A miss at or below the root level is queried; a miss on rootCache itself
					// cannot be filled and fails.
					if (queryTarget && cacheDepth >= rootLevel)
					{
						QueryForObject(handleObject, cacheDepth, rootLevel);
					}
					else
					{
						Failure("Unable to find the required dataObject in the cache");
					}
				}
				else
				{
					currentEntry = returnValue.Hashtable;
					if(currentEntry == null)
					{
						Failure("The Cache is not initialized");
					}
					++cacheDepth;
				}
			}
			
			return returnValue;
		}

		/// <summary>
		/// This method queries the data domain for the required data object.
		/// The query is further restricted by ANDED with dataobject passed
		/// and any date objects already retrieved for that dataobject.
		/// </summary>
		/// <param name="handleObject">DataObject based on which query expression is built</param>
		/// <param name="retrieveLevel">required level of the DataObject</param>
		/// <param name="rootLevel">root level on which the query was originally started</param>
		private void QueryForObject(IDataObject handleObject, int retrieveLevel, int rootLevel)
		{
			IList retCollection = new ArrayList(1);
			if(LogEvent.hierarchicalCache.isOn)
			{
				Log.LogInfo(LogEvent.hierarchicalCache,"The dataobject requested is not found in the Cache."+
					" Querying for the dataobject in the target repository");
			}

			// builing the query expression for the current level.
			IDataQueryExpression queryExpression = null;
			int currentLevel = rootLevel;
			// Only the key of the requested level goes into the expression; the parent levels are
			// applied through the restricted domain below.
			currentLevel = retrieveLevel;

			if(queryExpressionFactory == null)
			{
				Failure("QueryExpressionFactory is null");
			}

			// iterating for all the levels of object of the current query
			while(currentLevel <= retrieveLevel)
			{
				IDataAttributeValue attrValue = handleObject.GetAttributeValue(HierarchicalCacheConstants.keysForLevel[currentLevel]);
				IDataQueryExpression expression = queryExpressionFactory.Equals(HierarchicalCacheConstants.keysForLevel[currentLevel], attrValue);
				if(queryExpression == null)
				{
					queryExpression = expression;
				}
				else
				{
					queryExpression = queryExpressionFactory.And(queryExpression, expression);
				}
				++currentLevel;
			}
			
			// building the query
			IDataQuery query = externalQueryItemsFactory.CreateDataQuery();
			query.Expression = queryExpression;
			query.ObjectType = objTypeForLevel[retrieveLevel];
			if(externalQueryEvaluate == null)
			{
				Failure("IDataQueryEvaluate is null");
			}

			// The query to be evaluted in the restricted domain if retrieveLevel 
			// is greater than the rootLevel i.e for objects at study and image
			// levels. Otherwise to be evaluted in the domain.
			if(retrieveLevel != rootLevel)
			{
				// This recursive call fills the parent level first if it is not cached, so deeper
				// misses walk upward until a cached ancestor or the root level is reached.
				IList lastLevelCollection = GetCacheObjectsByKey(handleObject, retrieveLevel-1, rootLevel);

				// get data dictionary from external Query Evaluator, if exists.
				IDataDictionary iDataDictionary = null;
				if (externalQueryEvaluate is IGetDataDictionary)
				{
					iDataDictionary = ((IGetDataDictionary)externalQueryEvaluate).Dictionary;
				}
				else
				{
					// used by most applications
					iDataDictionary = DAIDictionaryUtil.PIIMDictionary;
				}

				IList queryObjectCollection = new ArrayList(5);

				// for image level objects we need query for the sub types as well
				if ((retrieveLevel == (int) RootLevels.Image) && (lastLevelCollection != null) && (lastLevelCollection.Count > 0))
				{
					for(int i = 0; i < lastLevelCollection.Count; i++)
					{
						// need to skip GeneralSeries since it is a image level object 
						// but does not contain pixel data
						if (string.Compare(((IDataObject)lastLevelCollection[i]).Type, 
							               "GeneralSeries", true, 
							               CultureInfo.InvariantCulture) == 0)
						{
							// For a GeneralSeries parent the leaf type depends on the modality; if
							// no type maps from it, the generic image query is used.
							string modality = DAIUtil.GetStringValue((IDataObject)lastLevelCollection[i], 
								                                     (uint)TagType.Sop.Modality);

							string nonImageLeafType = DICOMSOPConstants.GetNonImageLeafTypeFromModality(
								                                        modality);
						    if (nonImageLeafType != null)
						    {
							    // A separate query is created so the shared generic image query
							    // keeps its object type for the other series in this loop.
							    IDataQuery leafQuery = externalQueryItemsFactory.CreateDataQuery();
							    leafQuery.Expression = queryExpression;
							    leafQuery.ObjectType = nonImageLeafType;
							    queryObjectCollection.Add(leafQuery);
						    }
						    else
						    {
							    queryObjectCollection.Add(query);
						    }
						}
						else
						{
							queryObjectCollection.Add(query);

							// search concrete image level objects available
							IDataObjectTypeDefinition objTypeDefinition = iDataDictionary.GetObjectTypeDefinition(
								((IDataObject)lastLevelCollection[i]).Type);

							// The child types of the series type are queried one by one, except
							// those that inherit from the image type, because the generic image
							// query already returns them.
							IList childObjectTypeDefinitionList = objTypeDefinition.Children;

							for(int j = 0; j < childObjectTypeDefinitionList.Count; j++)
							{
								string typeName = ((IDataObjectTypeDefinition)childObjectTypeDefinitionList[j]).Name;
								string superTypeName = null;
								bool doesInheritImageLevelSuperType = false;

								for (IDataObjectTypeDefinition superTypeDefinition = 
									          ((IDataObjectTypeDefinition)childObjectTypeDefinitionList[j]).Super;
									 superTypeDefinition != null;
									 superTypeDefinition = superTypeDefinition.Super)
								{
									superTypeName = superTypeDefinition.Name;

									// determine if type has image level supertype (or any super type
									// for that matter) to ensure we don't query for image level objects
									// twice, which have already been queried for, because we have looked
									// for and found all of them based on the query object.
									if (string.Compare(superTypeName, 
										               objTypeForLevel[(int) RootLevels.Image],
													   true, 
													   CultureInfo.InvariantCulture) == 0)
									{
										doesInheritImageLevelSuperType = true;
										break;
									}
								}

								if (!doesInheritImageLevelSuperType)
								{
									query = externalQueryItemsFactory.CreateDataQuery();
									query.Expression = queryExpression;
									query.ObjectType = typeName;
									queryObjectCollection.Add(query);
								}
							}
						}

						// RawData objects are queried only when the evaluator also implements
						// IDICOMROIDToFileName.
						if (externalQueryEvaluate is IDICOMROIDToFileName)
						{
							query = externalQueryItemsFactory.CreateDataQuery();
							query.Expression = queryExpression;
							query.ObjectType = "RawData";
							queryObjectCollection.Add(query);
						}

						// queryObjectCollection is not cleared between series, so the requests for
						// earlier series run again against each later series.
						IList restrictedDomain = new ArrayList();
						restrictedDomain.Add(lastLevelCollection[i]);
						((ArrayList)retCollection).AddRange(QueryOnDomain(queryObjectCollection, restrictedDomain));
					}
				}
				else
				{
					queryObjectCollection.Add(query);

					// This is in the case of query rising to different domains like MOD
					// which has multiple physical mediums for the same study level
					// dataobject. Quering in the basedomain.
					((ArrayList)retCollection).AddRange(QueryOnDomain(queryObjectCollection, lastLevelCollection));
				}
			}
			else if(retrieveLevel == (int) RootLevels.Study)
			{ 
				// get all patients
				IList patientList = GetPatients(null);
				
				retCollection = externalQueryEvaluate.EvaluateRestrictedDomain(query, patientList);
			}
			else
			{
				retCollection = externalQueryEvaluate.Evaluate(query);
			}

			// An empty result throws NotPresentException, which also stops the retry loop in
			// GetCacheEntry.
			if((retCollection == null) || (retCollection.Count == 0))
			{
				throw new NotPresentException("Unable to obtain the Required DataObject by Querying");
			}

			// Storing the retrieved results in the cache
			StoreCache(retCollection, handleObject, retrieveLevel, rootLevel);
			
		}

		/// <summary>
		/// performs the query on all the query objects provided
		/// </summary>
		/// <param name="queryRequestList">Query to be performed on the domain</param>
		/// <param name="domainCollection">DataObject Collection on which the query is to be performed</param>
		/// <returns>Join of all the results</returns>
		private IList QueryOnDomain(IList queryRequestList, IList domainCollection)
		{
			IList returnCollection = new ArrayList();
			for(int i=0; i<queryRequestList.Count; ++i)
			{
				for(int j=0; j< domainCollection.Count; ++j)
				{
					// Each request is run against one domain object at a time and the results are
					// joined; null results count as empty.
					IList restrictedDomain = new ArrayList();
					restrictedDomain.Add(domainCollection[j]);
					IList intermediateResult = externalQueryEvaluate.EvaluateRestrictedDomain((IDataQuery)queryRequestList[i], restrictedDomain);
					for(int k=0; (intermediateResult!=null) && (k<intermediateResult.Count); ++k)
					{
						returnCollection.Add(intermediateResult[k]);
					}
				}
			}
			return returnCollection;
		}

		/// <summary>
		/// Throw a NonRecoverable Error
		/// </summary>
		/// <param name="message">Log Message</param>
		private void Failure(string message)
		{
			Log.LogNonRecoverableError(LogEvent.hierarchicalCache, message);
			// Every failure is logged as non-recoverable before the exception is thrown, so
			// callers never get a null back from these checks.
			throw new FailException(message);
		}

		/// <summary>
		/// Represents one node in the Cache
		/// </summary>
		private class CacheEntry
		{
			/// <summary>
			/// Creates an instance of the CacheEntry Node
			/// </summary>
			/// <param name="objectToCache">Object to be cached</param>
			public CacheEntry(IDataObject objectToCache)
			{
				if(objectToCache != null)
				{
					string keyValue = null;

					// If its a persistent object, caching should be
					// based on attribute of the persistent table.
					// Because of this we will always have the pat/study/series
					// ID in the attribute table for persistent objects
					keyValue = ((IPersistentDataObject)objectToCache).ROID;

					if(!(String.IsNullOrEmpty(keyValue)))
					{
						// Objects with a null or empty ROID are not stored, so a node can exist
						// with no data objects.
						dataObjects[keyValue] = objectToCache;
					}
				}
			}
			
			/// <summary>
			/// List of the dataobjects represented by the Key attribute
			/// of the cache
			/// </summary>
			public virtual IList DataObjects
			{
				get
				{
					// A copy is returned so callers cannot change the node's contents.
					IList resultArray = new ArrayList(dataObjects.Count);
					System.Collections.IEnumerator dataEnum = (System.Collections.IEnumerator)dataObjects.Values.GetEnumerator();
					while(dataEnum.MoveNext())
					{
						resultArray.Add(dataEnum.Current);
					}
					return resultArray;
				}
			}

			/// <summary>
			/// Add another Sibiling Node to the current node
			/// </summary>
			/// <param name="dataObjectToCache">DataObject To Cache</param>
			public virtual void AddDataObject(IDataObject dataObjectToCache)
			{
				if(dataObjectToCache != null)
				{
					// Use the ROID that we have stored in the Cache Index Attribute Table
	                // before to cache the current dataset. (See the 'CacheIndexAttributeTable'
					// for more details)
	                // Otherwise we would try to get the Patient ID, Study Instance UID or Series
					// Instance UID of the current dataset from the Data Set <=> IDataObject Model.
					// This would hurt the logging statics, because the 'Data Set Attribute 
					// Table' would be loaded for each data set in order to retrieve its Patient   
					// ID, Study Instance UID or Series Instance UID.
					string keyValue = ((IPersistentDataObject)dataObjectToCache).ROID;

					if(!(String.IsNullOrEmpty(keyValue)))
					{
						IDataObject objectInCache = null;

						// The first object for a ROID wins; later duplicates are ignored.
						if( !dataObjects.TryGetValue( keyValue,out objectInCache))
						{
							dataObjects[keyValue] = dataObjectToCache;
						}
					}
				}
			}

			/// <summary>
			/// returns the Hashtable of the current node
			/// </summary>
			public virtual Hashtable Hashtable
			{
				get{ return nextLevelCache; }
			}

			/// <summary>
			/// Keys are compared ordinally, so ROIDs that differ only in case are kept apart.
			/// </summary>
			private Dictionary<string, IDataObject> dataObjects = new Dictionary<string, IDataObject>(3,
                                                                         StringComparer.Ordinal);
			private Hashtable nextLevelCache = new Hashtable();
		}

		// The base of the CacheTree
		private CacheEntry rootCache;
		private IDataQueryExpressionFactory queryExpressionFactory;
		private IDataQueryEvaluate externalQueryEvaluate;
		private IDataQueryItemsFactory externalQueryItemsFactory;

		// Array of the Object types represented by the hierarchy level
		private string[] objTypeForLevel = new string[]{"Patient", "Study", "Series", "Image"};
		private bool queryWhenNotCached = true;
		private int rootModel;
	}
}
