using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary> DICOMNetworkHierarchicalDataObject class</summary>
	public class DICOMNetworkHierarchicalDataObject : DICOMHierarchicalDataObject, IDICOMNetworkHierarchicalDataObject
	{
		private static readonly string ROOT_OBJECTTYPE = "ROOT";
		private static readonly string PATIENT_OBJECTTYPE = "PATIENT";

		/// <inheritdoc cref="DataObject"/>
		protected internal IDataRepositoryConnection connection = null;
		/// <summary>
		/// Set only after a full query pass; while false, every read of Children queries the
		/// archive again.
		/// </summary>
		private bool childrenInitialized = false;
        
		/// <inheritdoc cref="DataObject"/>
		public DICOMNetworkHierarchicalDataObject() : base()
		{}
        
		/// <inheritdoc cref="DataObject"/>
		public override IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMNetworkPersistentDataObject();
		}

		/// <inheritdoc cref="DataObject"/>
		public override IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMNetworkHierarchicalDataObject();
		}
        
		/// <inheritdoc cref="DataObject"/>
		public override IDataObject CreateIDataObject()
		{
			return new DICOMNetworkHierarchicalDataObject();
		}

		/// <inheritdoc cref="DataObject"/>
		public override IList Children
		{
			get
			{
                //connection is not yet setup, or something the connection has lost its connection
				if (connection == null || !((DICOMNetworkDataRepositorySCUConnection)connection).VerifyAssociation())
				{
					//we would normaly return null here as it is hard to distinguish a query that returns 0
					//elements and a connection that does not exists. However to get some better inline msg
					//we catch the null exception later on
					throw new NoConnectionException("Connection is not established.");
				}
				// Results are cached after the first successful query, so later archive changes
				// stay hidden until ResetChildren is called.
				if(!childrenInitialized)
				{
					IDataQueryExpressionFactory childDataExprFactory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
					IDataQuery childDataQuery = (IDataQuery)Broker.GetBroker("DEFAULT").
						CreateInstance("IDataQuery");
					childDataQuery.Expression = childDataExprFactory.AlwaysTrue();

					//must signal the connection that this is an intermediate object, can't trust Type to tell us!
					if(connection is IIntermediateQueryResult)
					{
						((IIntermediateQueryResult)connection).SetIntermediateQueryResultMode();
					}
					// Type is compared case-sensitively and exactly, so only the literal "ROOT"
					// takes this branch.
					if(Type.Equals(ROOT_OBJECTTYPE))
					{
						//we are at Root level
						childDataQuery.ObjectType = PATIENT_OBJECTTYPE;
						this.children = ((IDataQueryEvaluate)connection).Evaluate(childDataQuery);
						// For an intermediate-result connection the Evaluate return value is
						// replaced by the fully drained result list.
						if(connection is IIntermediateQueryResult) // Only for MAX connection
						{
							this.children = AllResults;
						}
					}
					else
					{
						//find the data dictionary for the children
						IDataDictionary dictionary = ((IGetDataDictionary)connection).Dictionary;
						IDataObjectTypeDefinition currentObjectType = dictionary.GetObjectTypeDefinition(Type);
						//get the children that this level can have
						IList currentTypeChildren = currentObjectType.Children;
						//number of possible children
						int childrenCount = 0;
						// A type definition without children leaves the count at zero, no query is
						// issued, and the object ends up marked initialized.
						if(currentTypeChildren != null)
						{
							childrenCount = currentTypeChildren.Count;
						}
						OrderedCollection allChildren = new OrderedCollection();
						//we need to issue a query per child object type
						for (int i = 0; i<childrenCount; i++)
						{
							IDataObjectTypeDefinition currentChildType = (IDataObjectTypeDefinition)
								currentTypeChildren[i];
							string currentChildTypeName = currentChildType.Name;
							//the datatype we are searching for
							childDataQuery.ObjectType = currentChildTypeName;						
							// A fresh domain holding only this object restricts the query to its
							// direct children.
							OrderedCollection restrictionDomain = new OrderedCollection();
							//only query children of us
							restrictionDomain.Add(this);
							//perform the restricted query
							IList childResults = ((IDataQueryEvaluate)connection).EvaluateRestrictedDomain(childDataQuery,
								restrictionDomain);		
							if(connection is IIntermediateQueryResult) // Only for MAX connection
							{
								childResults = AllResults;
							}
							if(childResults != null)
							{
								foreach(object child in childResults)
								{
									allChildren.Add(child);
								}
							}
						}				
						this.children = allChildren;
					}
					// Marked only after every query has finished; an exception thrown above leaves
					// it false, so the next read retries.
					childrenInitialized = true;
				}
				return this.children;
			}
		}

		/// <summary> 
		/// Get/Set the Parent hieracical data object.
		/// We need to override the parent just to make sure that in the situation where
		/// the parent is null and the type of DataObject is patient, we return the root from our query connection.
		/// </summary>
		///	<returns> Parent HID object.</returns>
		public override IHierarchicalDataObject Parent
		{
			get
			{
				IHierarchicalDataObject parent = base.Parent;
                
                
				// EndsWith also matches any type name ending in "PATIENT"; the root is filled in
				// lazily, and only while a connection is set.
				if (Type.EndsWith(PATIENT_OBJECTTYPE) && parent == null && connection != null)
				{
					// Writing the field directly caches the root, so later reads take the base
					// value without repeating this lookup.
					this.parent = connection.Root;
				}
				return base.Parent;
			}
		}

		/// <summary> Sets and gets the connection to the MIP database</summary>
		///	<exception cref="FailException"> The object has not been initialized.</exception>
		/// <returns> Returns the connection to the MIP database.</returns>
		virtual public IDataRepositoryConnection Connection
		{
			get
			{
				if(!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				return connection;
			}
			set
			{
				this.connection = value;
			}
		}

		/// <summary>Resets the cache of children so the next time a get is called, children will be retreived from the database </summary>
		virtual public void ResetChildren()
		{
			// The cast assumes children is always an OrderedCollection, and any caller still
			// holding the old list sees it emptied.
			if(this.children != null)
			{
				((OrderedCollection)this.children).Clear();
			}
			childrenInitialized = false;
		}

		/// <summary>
		/// Pulls intermediate results until the connection yields null, so reading this property
		/// consumes the connection's pending results.
		/// </summary>
		private IList AllResults
		{
			get
			{
				IIntermediateQueryResult currentConnection = (IIntermediateQueryResult)connection;
				OrderedCollection allResults = new OrderedCollection();
				while (true)
				{
					IHierarchicalDataObject nextData = (IHierarchicalDataObject)(currentConnection.NextIntermediateQueryResult);
					if (nextData == null) break;
					allResults.Add(nextData);
				}
				return allResults;
			}
		}
	}
}
