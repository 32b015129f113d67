using System;
using System.Collections;
using System.Net.Sockets;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    ///<summary>
    ///PMSDICOMNetworkDataRepositoryConnection implements IRequestDataRepositoryConnection
    ///for the PIIM.
    ///</summary>
    public class PMSDICOMNetworkDataRepositoryConnection : PMSDICOMDataRepositoryConnection, 
        IRequestDataRepositoryConnection, IQuerySCP, IMoveSCP, IDICOMNCreate, IDICOMNSet, 
        IDICOMMove, IDICOMMoveResult, ICancelDICOMMove, IGetAcceptedAssociation, 
        IDICOMServiceSession, IEventReport, IStorageCommit
    {
        #region implements IRequestDataRepositoryConnection

        /// <summary>
        /// Controllers are created lazily on first use and cleared again by
        /// CloseRepositoryConnection, so each field may be null between calls.
        /// </summary>
        private IDICOMPMSController moveController;
        private IDICOMPMSController serviceSessionController ;
        private IDICOMPMSController createController;
        private IDICOMPMSController setController;
        private IDICOMPMSController querySCPController;
        private IDICOMPMSController moveSCPController;
              
        /// <summary>
        /// Shared by the query SCP and move SCP controllers; whichever setup runs first creates it
        /// through the broker, and the other reuses it.
        /// </summary>
        private IHierarchicalCache hierarchicalCache;
        
        /// <summary>
        /// Creates an instance of PMSDICOMNetworkDataRepositoryConnection.
        /// </summary>
        public PMSDICOMNetworkDataRepositoryConnection()
                        
        {
                  	if( LogEvent.repositoryConnection.isOn)
    		{      	    
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMNetworkDataRepositoryConnection()");
            }
        }                
        
        /// <summary>
        /// Pulls a request to trigger import from a data repository.
        /// </summary>
        /// <returns>The command that shall be executed</returns>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///    When the message was not received within the 'read time out'.
        /// </exception>
        public virtual IDaemonCmd PullDICOMRequestCommand()
        {
            // Each pull gets its controller from SetupReadImportController; this class keeps no
            // field for it.
            IDICOMPMSController controller = SetupReadImportController();
            return ((IRequestDataRepositoryConnection)controller).PullDICOMRequestCommand();
        }
        
        /// <summary>
        /// Pulls a request to trigger import from a data repository.
        /// </summary>
        /// <returns>Contains the data of the command that shall be executed</returns>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///    When the message was not received within the 'read time out'.
        /// </exception>
        public virtual IDataObject PullDICOMRequestData()
        {
            IDICOMPMSController controller = SetupReadImportController();
            return ((IRequestDataRepositoryConnection)controller).PullDICOMRequestData();
        }
     
        /// <summary>
        ///  Specifies a set of query criteria. The "Where", "SortOrder", "GroupedArg" and 
        ///  "GroupArg" properties specify query criteria on the repository.
        /// 
        ///  When queryExpressionFactory is not null:
        ///  Queries the hierarchical data repository for information.
        /// 
        ///  When queryExpressionFactory is null:
        ///  Shall transfer data objects from the hierarchical data repository to the Import domain.
        /// </summary>
        /// <returns>
        /// The list of data objects containing the requested information.
        /// </returns>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual IList GetDataQuery(IDataQueryExpressionFactory queryExpressionFactory, 
                            IDataQueryItemsFactory dataQueryItemsFactory,
                            IDataQueryEvaluate dataQueryEvaluate,
                            bool suppressMetaAttributesForQuery,
                            out IList domain)
        {                      
            // The query controller is set up lazily here, and that setup also creates the
            // hierarchical cache when it is still null.
            if ( querySCPController == null)
                SetupQuerySCPController();
            
            // Stays null only if the broker returned no instance, because the setup above assigns
            // it whenever it was null.
            if ( hierarchicalCache == null ) 
                throw new FailException("HierarchicalCache is null");            
            
            // The cache is re-initialised with this call's factories before it is handed to the
            // controller, so a query never sees criteria from an earlier query or move.
            hierarchicalCache.Init(queryExpressionFactory, dataQueryItemsFactory, dataQueryEvaluate);   
            ((ISetHierarchicalCache)querySCPController).HierarchicalCache = hierarchicalCache;
                   
            return ((IQuerySCP)querySCPController).GetDataQuery(queryExpressionFactory, 
                                                                dataQueryItemsFactory, 
                                                                dataQueryEvaluate,
                                                                suppressMetaAttributesForQuery,
                                                                out domain);
        }
        
        /// <summary>
        /// Sends the Query Response objects to the requesting Pull SCU.
        /// </summary>        
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual bool SendQueryResponse(IList queryResponse)
        {
            // Unlike GetDataQuery, this never creates the controller; GetDataQuery must have run
            // first on this connection.
            if (querySCPController == null)
                throw new FailException("QuerySCP Controller is null");
            
            return ((IQuerySCP)querySCPController).SendQueryResponse(queryResponse);
        }
        
        /// <summary>
        /// Cancels the Query operation that is ongoing.
        /// </summary>   
        public virtual void CancelQuery()
        {
            ((IQuerySCP)querySCPController).CancelQuery();
        }
        
        /// <summary>
        /// Returns true if the required data attributes need multiple value matching.
        /// </summary>   
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual bool IsMultipleValueMatchingNeeded
        {
            get 
            {
                // Needs GetDataQuery to have created the controller first; no lazy setup is done
                // here.
                if (querySCPController == null)
                    throw new FailException("QuerySCP Controller is null");
                
                return ((IQuerySCP)querySCPController).IsMultipleValueMatchingNeeded;
            }
        }
        
        /// <summary>
        /// Returns the data attributes which need multiple value matching.
        /// </summary>   
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual IList AttributesForMultipleValueMatch
        {
            get 
            {
                if (querySCPController == null)
                    throw new FailException("QuerySCP Controller is null");
                
                return ((IQuerySCP)querySCPController).AttributesForMultipleValueMatch;
            }
        }

        #endregion
        
        // ================= IMoveSCP methods

        /// <summary>
        ///  The following functions fetch the ROIDs for move operation.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual IDataROIDArray GetROIDS(IDataQueryExpressionFactory queryExpressionFactory, 
                                                IDataQueryItemsFactory queryItemsFactory,
                                                IDataQueryEvaluate dataQueryEvaluate)
        {
            // Same order as GetDataQuery: set up the controller and cache, then initialise the
            // cache, then attach it, then ask for the ROIDs.
            if ( moveSCPController == null)
                SetupMoveSCPController();
                
            if ( hierarchicalCache == null )
                throw new FailException("hierarchicalCache is null");  
                
            // The cache is shared with the query controller, so this call replaces any criteria a
            // previous query left in it.
            hierarchicalCache.Init(queryExpressionFactory, queryItemsFactory, dataQueryEvaluate);  
            ((ISetHierarchicalCache)moveSCPController).HierarchicalCache = hierarchicalCache;
            
            return ((IMoveSCP)moveSCPController).GetROIDS(queryExpressionFactory, queryItemsFactory, dataQueryEvaluate);
        }
       
        /// <summary>
        /// UIDs used during MoveSCP communication.
        /// </summary>
        public virtual string[][] UIDS
        {
            get
            {
                // Reading the property can set up the move SCP controller and create the shared
                // cache as a side effect.
                if (moveSCPController == null)
                    SetupMoveSCPController();
                    
                return ((IMoveSCP)moveSCPController).UIDS;
            }
        }
           
        
        // ================ IDICOMNCreate methods
        
        /// <summary>
        /// Creates a DICOM data set with the given MPPS on the remote SCP.
        /// </summary> 
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual void Create(IDataObject mpps)
        {
            if (createController == null)
                SetupCreateController();
            
            // InParamsData is passed on only when the controller accepts it. ConfigurationData
            // below is always copied, so settings changed since the last call take effect.
            if(InParamsData != null && createController is IInParamsConfiguration)
            {
                ((IInParamsConfiguration)createController).InParamsData = InParamsData;
            }
            ((IConfiguration)createController).ConfigurationData = ConfigurationData;
            
            ((IDICOMNCreate)createController).Create(mpps);
        }
        
        /// <summary>
        /// GIves the N-Create Response data 
        /// </summary> 
        public virtual IDataObject NCreateResponseData
        {
            // The controller is not created here, so this reads a response only after Create has
            // run on this connection.
            get { return ((IDICOMNCreate)createController).NCreateResponseData;}
        }        

        /// <summary>
        /// GIves the N-Create Response status 
        /// </summary> 
        public virtual ushort NCreateResponseStatus
        {
            get { return ((IDICOMNCreate)createController).NCreateResponseStatus;}
        }        
        
        // ================ IDICOMNSet methods     
           
        /// <summary>
        /// Updates the passed DICOM data set on the remote SCP.
        /// </summary> 
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual void Set(IDataObject mpps, bool isFinal)
        {
            if(setController == null)
                SetupSetController();
            
            // Same configuration refresh as Create: the optional input parameters first, then the
            // configuration data on every call.
            if(InParamsData != null && setController is IInParamsConfiguration)
            {
                ((IInParamsConfiguration)setController).InParamsData = InParamsData;
            }
            ((IConfiguration)setController).ConfigurationData = ConfigurationData;
            
            ((IDICOMNSet)setController).Set(mpps, isFinal);
        }
        
        /// <summary>
        /// Gives the N-Set Response data 
        /// </summary> 
        public virtual IDataObject NSetResponseData
        {
            // Depends on an earlier Set call having created setController.
            get { return ((IDICOMNSet)setController).NSetResponseData;}
        }        

        /// <summary>
        /// Gives the N-Set Response status 
        /// </summary> 
        public virtual ushort NSetResponseStatus
        {
            get { return ((IDICOMNSet)setController).NSetResponseStatus;}
        }     
        
        /// <summary>
        ///  Moves objects from the local repository to the one set as destinationAETitle.
        ///  Before calling this method the AssociationParameters should have correct AETitle
        ///  , the hostname and the portnumber of the remote DICOM SCP
        ///  
        ///  movableROID is the ROID to be moved.
        ///  destinationAETitle denotes the AE Title of the 3rd party AE.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual bool Move(string movableROID, IString destinationAETitle)
        {
            // Move, MoveObjects, CancelMove and AbortMove all share one lazily created controller,
            // so a cancel reaches the move that is running.
            if ( moveController==null)
                SetupMoveController();
           
            return ((IDICOMMove)moveController).Move(movableROID, destinationAETitle);        
        }    
        
        /// <summary>
        ///  Moves objects from the local repository to the one set as destinationAETitle.
        ///  Before calling this method the AssociationParameters should have correct AETitle
        ///  , the hostname and the portnumber of the remote DICOM SCP
        ///  
        ///  movableROIDs are the ROIDs to be moved.
        ///  destinationAETitle denotes the AE Title of the 3rd party AE.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual IList MoveObjects(string[] movableROIDs, IString destinationAETitle)
        {
            if ( moveController==null)
                SetupMoveController();
           
            return ((IDICOMMove)moveController).MoveObjects(movableROIDs, destinationAETitle);        
        }  
        
        /// <summary>
        /// Cancels the move progress after the move operation complete the present pending progress
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual void CancelMove()
        {
            if (moveController==null)
                SetupMoveController();
            
            ((ICancelDICOMMove)moveController).CancelMove();
        }
        
        /// <summary>
        /// Abort the move operation before completing the present pending suboperations.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual void AbortMove()
        {
            if ( moveController==null)
                SetupMoveController();
            
            ((ICancelDICOMMove)moveController).AbortMove();
        }
                 
        // =================== IEventReport Methods
        
        /// <summary>
        /// Sends an Event Report request.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>        
        public virtual void SendEventReportRequest(string affectedSOPClassUID, 
                                                        string affectedSOPInstanceUID, 
                                                        int eventTypeID, 
                                                        IDataObject eventInformation)
        {
            // When the native connection does not support event reports, the request is silently
            // dropped; no error is raised.
            if (nativeConnection is IEventReport)
                ((IEventReport)nativeConnection).SendEventReportRequest(affectedSOPClassUID, affectedSOPInstanceUID, eventTypeID, eventInformation);
        }

        // ------------------- IDICOMMoveResult methods

        /// <summary>
        /// Sets the Move Response.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual void SetMoveResult(int noOfSuccessfulOperations, int noOfFailures, int noOfWarnings, 
                                            int noOfPendingOperations, System.Collections.ArrayList failedSops)
        {
            // Ignored without an error when the native connection does not handle move results.
            if (nativeConnection is IDICOMMoveResult)
                ((IDICOMMoveResult)nativeConnection).SetMoveResult(noOfSuccessfulOperations, noOfFailures, noOfWarnings,
                                                                noOfPendingOperations, failedSops);
        }
        
        /// <summary>
        /// Begins a Service Session and performs service on the array of DataObjects and Reports the status.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>
        public virtual int Perform(IDataObjectArray requestArray)
        {
            if (serviceSessionController == null)
                SetupServiceSessionController();
            
            return ((IDICOMServiceSession)serviceSessionController).Perform(requestArray);
        }
        
        /// <summary>
        /// Begins a Commit Action with given SOP Iinstance objects and returns the report.
        /// </summary>
        /// <exception cref="Zentevik.EvvaVex.Public.Exceptions.FailException">
        ///  Operation failed.
        /// </exception>        
        public virtual IDataObject Commit(IDataObject[] requestArray, string transactionUID, out int status)
        {
            // Only the native connection can carry out storage commitment; no controller is used
            // for it.
            if(nativeConnection is IStorageCommit )
                return ((IStorageCommit)nativeConnection).Commit(requestArray, transactionUID, out status);
            
            // When storage commitment is not supported, the caller gets status 1 and a null report
            // instead of an exception.
            status = 1; 
            return null;
        }

        public override void SetACPExportContext(
            IDataRepository sourceDataRepository, 
            IDataRepositoryConnection sourceDatarepositoryConnection, 
            IDataObject sourceConfigData)
        {
        	// The move and service session controllers are registered as export contexts before
        	// the base class sets up the export context. Either may still be null if it has not
        	// been used yet.
        	AddControllerContext(moveController, false, true);
            AddControllerContext(serviceSessionController, false, true);
            base.SetACPExportContext(sourceDataRepository, sourceDatarepositoryConnection, sourceConfigData);
        }
        
        public override void SetACPImportContext(
            IDataRepository targetDataRepository, 
            IDataRepositoryConnection targetDatarepositoryConnection, 
            IDataObject targetConfigData)
        {
        	// Mirror of the export case: the same two controllers are registered with the import
        	// flags instead.
        	AddControllerContext(moveController, true, false);
        	AddControllerContext(serviceSessionController, true, false);
            base.SetACPImportContext(targetDataRepository, targetDatarepositoryConnection, targetConfigData);
        }
        
        /// <summary>
        /// Closes the Data Repository Connection.
        /// </summary>
        public override void CloseRepositoryConnection()
        {
        	// The base class closes first, and then every controller and the cache are dropped, so
        	// the next call rebuilds them against the new connection state.
        	base.CloseRepositoryConnection();
        	
            moveController = null;
    	    serviceSessionController = null;
            createController = null;
            setController = null;
            querySCPController = null;
            moveSCPController = null;
            hierarchicalCache = null;
        }
               
        #region Private Methods
        
        private void SetupCreateController()
        {
            if ( createController==null )
            {
                // NativeNotProvides is expected to fail the call when the native connection lacks
                // the service, before any controller is built for it.
                if (!(nativeConnection is IDICOMNCreate))
                    NativeNotProvides("IDICOMNCreate (it's not a DICOM-Network-SCU)");

                createController = SetupController("createController"); 
            }
        }
                
        private void SetupSetController()
        {
            if ( setController==null )
            {
                if (!(nativeConnection is IDICOMNSet))
                    NativeNotProvides("IDICOMNSet (it's not a DICOM-Network-SCU)");

                setController = SetupController("setController"); 
            }
        }
              
        private void SetupMoveController()
        {
            if ( moveController==null )
            {
                if (!(nativeConnection is IDICOMMove))
                    NativeNotProvides("IDICOMMove (it's not a DICOM-Network-SCU)");

                moveController = SetupController("moveController"); 
            }
        }
           
        private void SetupServiceSessionController()
        {
            if ( serviceSessionController == null )
            {
                if (!(nativeConnection is IDICOMServiceSession))
                    NativeNotProvides("IDICOMServiceSession (it's not a DICOM-Service Session-SCU)");

                serviceSessionController = SetupController("serviceSessionController"); 
            }
        }        
       
        private void SetupQuerySCPController()
        {
            // The cache is created before the controller because callers attach it to the
            // controller straight after this setup.
            if ( hierarchicalCache == null) 
            {                          
                IBroker broker = Broker.GetBroker(BrokerContext);
                hierarchicalCache = (IHierarchicalCache)broker.CreateInstance("IHierarchicalCache");
            }
            
            // Unlike the other setups, this has no null guard and always builds a new controller;
            // callers check for null first.
            querySCPController = SetupController("querySCPController"); 
        }     
        
    
        private void SetupMoveSCPController()
        {
            if ( hierarchicalCache == null) 
            {                          
               IBroker broker = Broker.GetBroker(BrokerContext);
               hierarchicalCache = (IHierarchicalCache)broker.CreateInstance("IHierarchicalCache");
            }
           
            // Has no null guard of its own, so UIDS and GetROIDS check for null before calling it.
            moveSCPController = SetupController("moveSCPController"); 
        }        
        #endregion
        #region IGetAcceptedAssociation methods

        public virtual IList RejectedSOPs
        {
            get 
            {
                if (nativeConnection is IGetAcceptedAssociation)
                {
     	   	        return ((IGetAcceptedAssociation)nativeConnection).RejectedSOPs;
                }

                // The return below is reached only if NativeNotProvides returns instead of
                // throwing.
                NativeNotProvides("IGetAcceptedAssociation (not a DICOM-Network)");
                return null;
            }
        }        
                   
        public virtual IList ProposedSOPs
        {
            get { throw new FailException("Not Implemented"); }
        }                                 
        #endregion
    }  
}
