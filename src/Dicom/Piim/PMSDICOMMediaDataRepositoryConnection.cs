using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.IO;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;

using Zentevik.EvvaVex.Private.Connectivity.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;
using Zentevik.EvvaVex.Public.Types;


using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DORLELIO Repository Connection for DICOM media (both mounted or mounatble media) that provides
    /// standard import/export services and service hook ups. Classes that use this class:
    /// <ul>
    /// <li>DICIOM Native DMS services</li>
    /// </ul>
    /// </summary>
    public class PMSDICOMMediaDataRepositoryConnection : PMSDICOMReadOnlyMediaDataRepositoryConnection, IStreamURLOutput,
                                                         IPkgDataDelete, IDataDelete, IDataCreate, IDataStore, IDataSinkConnection,
                                                         IDICOMStreamOutput, IInParamsConfiguration, IConfigBulkDataFactory,
                                                         IConverterController, ISetProgressListener,
                                                         IRepositoryUpdatedEvent, IDICOMDirGenerate
    {

        #region Fields
        /// <summary>
        /// Listeners that receive repository-updated notices. Guarded by a lock on the list in the
        /// dispatch and removal-callback paths and in the event add and remove accessors.
        /// </summary>
        private readonly IList<RepositoryUpdatedEventHandler> repositoryUpdatedListenerList = new List<RepositoryUpdatedEventHandler>(5);
        /// <summary>
        /// Created lazily on the first delete call and cleared when the connection closes, so a
        /// delete after reopening builds it again.
        /// </summary>
        private IDICOMPMSController deleteController;
        /// <summary>
        /// When true, every store, push and delete on this connection throws a FailException with
        /// error code 4 before reaching the base class or the delete controller.
        /// </summary>
        private bool createInMemoryDicomDir; //indicates if this connection acts on a indoem directory located in memory
        /// <summary>
        /// Home directory from configuration, used as the key when registering with the file
        /// repository service for update notices.
        /// </summary>
        private string homeDir;    //to keep provided homedir
        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PMSDICOMMediaDataRepositoryConnection()
        {
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMMediaDataRepositoryConnection()");
            }
        }

        /// <summary>
        /// Override the Init method for the providing of information about the repository provider usage.
        /// </summary>
        /// <param name="repository">Data repository on which this repository connection is subject via the "GenericDataRepository.OpenRepositoryConnection" method.</param>
        /// <param name="dictionary">Not used by this connection.</param>
        /// <param name="nativeLevel">Not used by this connection.</param>
        /// <param name="newBrokerContext">Not used by this connection.</param>
        /// <param name="newConfigurationData">Access Architecture Object, that provides initialisation information.</param>
        public override void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext,
                           IDataObject config)
        {
            // The base Init must run first, because ConfigurationData is read right after it.
            base.Init(repository, dictionary, nativeLevel, newBrokerContext, config);

            // Only a case-insensitive "TRUE" turns the in-memory mode on. Null, empty or any other
            // text leaves it false.
            string createInMemoryDicomDirStr = DAIUtil.GetStringValue(ConfigurationData, 805377083u);
            if (string.Compare(createInMemoryDicomDirStr, "TRUE", true) == 0)
            {
                createInMemoryDicomDir = true;
            }
            //for RepositoryUpdatedEvent case
            homeDir = DAIUtil.GetStringValue(ConfigurationData, 805376036u);

        }

        /// <summary>
        /// Writes an image Stream.
        /// </summary>
        /// <param name="fileName">The file name - either full path or short file name.</param>
        /// <param name="bytestream">Image stream which is to be stored.</param>
        public virtual void WriteStream(string fileName, IByteInputStream byteStream)
        {
            // This connection does not write streams itself. It forwards to the lower connection
            // only when that connection has the interface, and otherwise fails through
            // NativeNotProvides.
            if (nativeConnection is IStreamURLOutput)
            {
                ((IStreamURLOutput)nativeConnection).WriteStream(fileName, byteStream);
            }
            else
            {
                NativeNotProvides("IStreamURLOutput interface");
            }
        }

        /// <summary>
        /// Writes an image Stream.
        /// </summary>
        /// <param name="fileName">The file name - either full path or short file name.</param>
        /// <param name="bytestream">Image stream which is to be stored.</param>
        public virtual void WriteStream(string fileName, IDataObject metaHeader, IByteInputStream byteStream)
        {
            // The overload with a meta header is never forwarded, so it always ends in
            // NativeNotProvides.
            NativeNotProvides("IStreamURLOutput interface of this version");
        }
        #region Delete Interface

        /// <summary>
        /// Deletes object with the given roid. This method only works if the repository takes care of the internal dependencies
        /// of the image, so specially for DICOM image.
        /// </summary>
        /// <param name="roid">The roid of the objects to be deleted.</param>
        public virtual void DeleteObjectByRoid(string roid)
        {
            //check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // LogException always throws, so nothing below it runs in in-memory mode.
                LogException("Delete is not supported for this repository ");
            }

            // The controller is set up on first use, so a connection that never deletes never
            // needs a lower connection with IDataDelete.
            if (deleteController == null)
            {
                // Throws through NativeNotProvides when the lower connection lacks IDataDelete.
                SetupDeleteController();
            }
            // Runs only after SetupDeleteController has succeeded, so deleteController is set
            // here.
            deleteController.DeleteObjectByRoid(roid);
        }

        /// <summary>
        /// Deletes objects with the given roids. This method only works if the repository takes care of the internal dependencies
        /// of the image, so specially for DICOM image.
        /// </summary>
        /// <param name="roidCltn">The collection with the roids of objects to be deleted.</param>
        /// <param name="deletedRoidCltn">The collection of roids that are successfully deleted.</param>
        public virtual void DeleteObjectsByRoid(IList roidCltn, out IList deletedRoidCltn)
        {
            //check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Throws, so the out parameter deletedRoidCltn is never assigned in in-memory
                // mode.
                LogException("Delete is not supported for this repository ");
            }

            // Same lazy setup as the single-roid delete.
            if (deleteController == null)
            {
                SetupDeleteController();
            }
            deleteController.DeleteObjectsByRoid(roidCltn, out deletedRoidCltn);
        }

        /// <summary>
        /// Deletes object with the given roid. This method only works if the repository takes care of the internal dependencies
        /// of the image, so specially for DICOM image.
        /// </summary>
        /// <param name="dataObject">The DataObject to be deleted.</param>
        public virtual void DeleteObject(IPersistentDataObject dataObject)
        {
            //check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Throws before any controller is created.
                LogException("Delete is not supported for this repository ");
            }

            // Same lazy setup as the other delete methods.
            if (deleteController == null)
            {
                SetupDeleteController();
            }
            deleteController.DeleteObject(dataObject);
        }

        /// <summary>
        /// Deletes objects with the given roids. This method only works if the repository takes care of the internal dependencies
        /// of the image, so specially for DICOM image.
        /// </summary>
        /// <param name="dataObjectCltn">The collection of dataobjects to be deleted.</param>
        /// <param name="deletedObjectCltn">The collection of dataobjects that are successfully deleted.</param>
        public virtual void DeleteObjects(IList dataObjectCltn, out IList deletedObjectCltn)
        {
            //check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Throws, so deletedObjectCltn is never assigned in in-memory mode.
                LogException("Delete is not supported for this repository ");
            }

            // Same lazy setup as the other delete methods.
            if (deleteController == null)
            {
                SetupDeleteController();
            }
            deleteController.DeleteObjects(dataObjectCltn, out deletedObjectCltn);
        }

        #endregion // End regio Delete Interface

        #region Services

        /// <summary>
        /// Sets ACP export-specific context to be used with <see cref="PMSDICOMMediaDataRepositoryConnection">repository connection.</see>
        /// </summary>
        /// <param name="sourceDataRepository">source repository.</param>
        /// <param name="sourceDatarepositoryConnection">source repository connection.</param>
        /// <param name="sourceConfigData">source configuration data.</param>
        public override void SetACPExportContext(IDataRepository sourceDataRepository, IDataRepositoryConnection sourceDatarepositoryConnection, IDataObject sourceConfigData)
        {
            // deleteController may still be null here if no delete has run yet. It is passed as it
            // stands, marked as the export side (import false, export true).
            AddControllerContext(deleteController, false, true);
            base.SetACPExportContext(sourceDataRepository, sourceDatarepositoryConnection, sourceConfigData);
        }

        /// <summary>
        /// Sets ACP import-specific context to be used with <see cref="PMSDICOMMediaDataRepositoryConnection">repository connection.</see>
        /// </summary>
        /// <param name="targetDataRepository">target repository.</param>
        /// <param name="targetDatarepositoryConnection">target repository connection.</param>
        /// <param name="targetConfigData">target configuration data.</param>
        public override void SetACPImportContext(IDataRepository targetDataRepository, IDataRepositoryConnection targetDatarepositoryConnection, IDataObject targetConfigData)
        {
            // Same as the export case, but marked as the import side (import true, export false).
            AddControllerContext(deleteController, true, false);
            base.SetACPImportContext(targetDataRepository, targetDatarepositoryConnection, targetConfigData);
        }
        #endregion

        #region Store Interface

        /// <summary>
        /// Takes the given object and stores it to the given repository.
        /// According to the repository in question and its native connection (if avalilable) the object must be stored.
        /// This means, either the information object is stored (as result of metho call) or the original object is stored
        /// to the given repository based on the relations idientified by header information; including DIMSE services now
        /// (as side effects of method call).
        ///
        /// </summary>
        /// <param name="dataObject">The DataObject to be stored.</param>
        /// <param name="parent">Parent DataObject - needed for DICOM and or to prepare relationship related information.</param>
        /// <param name="persistentDataObject">Stored DataObject.</param>
        public override void StoreObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // The out parameter has to be assigned before the throw for the method to compile.
                // Callers never see this null, because the call that follows always throws.
                persistentDataObject = null;
                LogException("Cannot store to this repository ");
            }
            // Reached only when the in-memory flag is false.
            base.StoreObject(dataObject, parent, out persistentDataObject);

        }
        /// <summary>
        /// Takes the collection of filled FileBasedDataObjects and updates them (or creates according to if the DataObject
        /// already carries an ID or not) to the repository with the given ID.
        ///
        /// The parent could be considered a specific persistent registered DataObject, one the creation of it the
        /// DataRepository didn't take part. Means, it is not added to the repository
        /// NOTE: It has to be specifically turned to persistent, by calling GenericDataRepository.Store() or
        /// GenericDataObject.Store().
        ///
        /// </summary>
        /// <param name="dataObjectCltn">The IList collection of FileBasedDataObjects to be updated.</param>
        /// <param name="parent">Parent DataObject to which the given FileBasedDataObject needs to be updated to.</param>
        /// <param name="objectCltn">Plain collection of stored IPersistentDataObject.</param>
        public override void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Assigned only so the method compiles, since LogException always throws next.
                objectCltn = null;
                LogException("Cannot store to this repository ");
            }
            base.StoreObjects(dataObjectCltn, parent, out objectCltn);
        }

        /// <summary>
        /// Takes the given object and push it directly on the wire - when serializing - or saves it to the given repository
        /// If the connection does not support the DICOM Standard protocole this method does somple return.
        /// Whereas, even if it is already written to the media (means, the ID of the given object references already a image)
        /// in this context the method call forces DICOM services to be called.
        /// The transferControl parameter defines whether this serialization of header-information took place.
        /// </summary>
        /// <param name="dataObject">The DataObject to be pushed.</param>
        /// <param name="transferControl">Bit mask with relevant information. One of these attributes determin to do the
        /// transfer of the full header-information, the geometry-information or only the shallow header information
        /// to the serializing partition.
        /// </param>
        public override void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Pushes are blocked the same way as stores in in-memory mode.
                LogException("Cannot write to this repository ");
            }
            base.PushObject(dataObject, parentSequenceNumber, transferControl);

        }

        /// <summary>
        /// Takes the given object and push it directly on the wire - when serializing - or saves it to the given repository
        /// If the connection does not support the DICOM Standard protocole this method does somple return.
        /// Whereas, even if it is already written to the media (means, the ID of the given object references already a image)
        /// in this context the method call forces DICOM services to be called.
        /// The transferControl parameter defines whether this serialization of header-information took place.
        /// </summary>
        /// <param name="dataObject">The DataObject to be pushed.</param>
        /// <param name="transferControl">Bit mask with relevant information. One of these attributes determin to do the
        /// transfer of the full header-information, the geometry-information or only the shallow header information
        /// to the serializing partition.
        /// </param>
        public override void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber, int transferControl,
                                                IBulkDataCluster bulkDataCluster)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Bulk pushes are blocked the same way as plain pushes.
                LogException("Cannot write to this repository ");
            }
            base.PushObjectWithBulk(dataObject, parentSequenceNumber, transferControl, bulkDataCluster);

        }

        /// <summary>
        /// Takes the given object and push it directly on the wire - when serializing - or saves it to the given repository
        /// If the connection does not support the DICOM Standard protocole this method does somple return.
        /// Whereas, even if already written to the media this method triggers a new/changed serialization.
        /// In this context the method call forces DICOM services to be called.
        /// The transferControl parameter defines whether this serialization of header-information took place.
        /// </summary>
        /// <param name="dataObject">The DataObject to be pushed.</param>
        /// <param name="transferControl">Bit mask with relevant information. One of these attributes determin to do the
        /// transfer of the full header-information, the geometry-information or only the shallow header information
        /// to the serializing partition.
        /// </param>
        public override void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Batch pushes are blocked too, so no object in the list is sent.
                LogException("Cannot write to this repository ");
            }
            base.PushObjects(dataObjects, parentSequenceNumber, transferControl);

        }

        /// <summary>
        /// Takes the given object and push it directly on the wire - when serializing - or saves it to the given repository
        /// If the connection does not support the DICOM Standard protocole this method does somple return.
        /// Whereas, even if already written to the media this method triggers a new/changed serialization.
        /// In this context the method call forces DICOM services to be called.
        /// The transferControl parameter defines whether this serialization of header-information took place.
        /// </summary>
        /// <param name="dataObject">The DataObject to be pushed.</param>
        /// <param name="transferControl">Bit mask with relevant information. One of these attributes determin to do the
        /// transfer of the full header-information, the geometry-information or only the shallow header information
        /// to the serializing partition.
        /// </param>
        public override void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl,
                                                 IBulkDataCluster bulkDataCluster)
        {
            //Check for createInMemoryDicomDir flag
            if (createInMemoryDicomDir)
            {
                // Batch bulk pushes are blocked in the same way.
                LogException("Cannot write to this repository ");
            }
            base.PushObjectsWithBulk(dataObjects, parentSequenceNumber, transferControl, bulkDataCluster);

        }

        #endregion // End regio Store Interface

        #region CloseRepositoryConnection method Override
        /// <summary>
        /// Close this repository connection and sets some critical references to null.
        /// </summary>
        public override void CloseRepositoryConnection()
        {
            // The base class closes first, and the delete controller is dropped afterwards so a
            // later delete will set it up again.
            base.CloseRepositoryConnection();

            deleteController = null;
        }
        #endregion

        #region Local helper methods
        /// <summary>
        /// Because some methods uses as default controller Controllers that uses no native implmentation we must query/cast the
        /// native connections of the native repository level - the one level down - for getting available interface.
        /// </summary>
        private void SetupDeleteController()
        {
            // This check repeats the caller's check so the method can also be called directly
            // without creating a second controller.
            if (deleteController == null)
            {
                // Ask the lower connection for IDataDelete before building the controller, so a
                // missing capability is reported by name.
                if ((nativeConnection as IDataDelete) == null)
                {
                    NativeNotProvides("IDataDelete");
                }
                // The controller is looked up by its field name "deleteController".
                deleteController = SetupController("deleteController");
            }
        }

        /// <summary>
        /// Throws FailException if flag not set and the functionality is not exported.
        /// </summary>
        /// <param name="msg"></param>
        private void LogException(string msg)
        {
            // The message is joined to a fixed suffix with no separating space, so callers'
            // messages end in a space. Error code 4 marks the operation as blocked by in-memory
            // mode.
            FailException e = new FailException(msg + "because the attribute 'createInMemoryDicomDir' is set to TRUE");
            e.ErrorCode = 4;
            throw e;
        }

        #endregion //Local helper methods


        #region event handling


        /// <summary>
        /// Listener registration method.
        /// </summary>
        public event RepositoryUpdatedEventHandler RepositoryUpdated
        {
            add
            {
                lock (repositoryUpdatedListenerList)
                {
                // Register with the file repository service only for the first listener, so one
                // registration serves all subscribers for homeDir.
                if (repositoryUpdatedListenerList.Count == 0)
                {
                    // The service may be absent. Listeners are still recorded then, but no notices
                    // will arrive.
                    IRepositoryServiceEvents service = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "FileRepositoryService");
                    if (service != null)
                    {
                        service.RegisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir);
                    }
                }
                // A handler added twice is stored twice and receives each notice twice.
                repositoryUpdatedListenerList.Add(value);
                return;
                }
            }
            remove
            {
                lock (repositoryUpdatedListenerList)
                {
                // Remove drops only the first match. The service is unregistered once the list
                // becomes empty.
                repositoryUpdatedListenerList.Remove(value);

                if (repositoryUpdatedListenerList.Count == 0)
                {
                    IRepositoryServiceEvents service = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "FileRepositoryService");
                    if (service != null)
                    {
                        // Unregistering passes a fresh delegate for the same method and target,
                        // which matches the earlier one by delegate equality if the service
                        // compares that way.
                        service.UnregisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir);
                    }
                }
                }

            }

        }
        /// <summary>
        /// Callback method removes the given target from the listeners of the repository updated event.
        /// </summary>
        /// <param name="sender">The sender of the removal request.</param>
        /// <param name="target">The listener to be removed.</param>
        private void RemoveRepositoryUpdatedHandler(object sender, Delegate target)
        {

            // This callback comes from the posted-event queue on another thread, so the list is
            // locked here as in dispatch.
            lock (repositoryUpdatedListenerList)
            {
                // The service is fetched before the null check and is used without its own null
                // check.
                IRepositoryServiceEvents service = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "FileRepositoryService");

                if (repositoryUpdatedListenerList != null)
                {
                    // Removes a subscriber the event queue hands back through this callback.
                    repositoryUpdatedListenerList.Remove((RepositoryUpdatedEventHandler)target);

                    if (repositoryUpdatedListenerList.Count == 0)
                    {
                        // Unregister once the last listener is gone, matching the first-listener
                        // registration in the add accessor.
                        service.UnregisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir);
                    }
                }
            }

        }

        /// <summary>
        /// OnRepositoryUpdatedEvent delegate method to send updated events to subscribers.
        /// </summary>
        /// <param name="sender"></param>
        public void OnRepositoryUpdatedEvent(object sender)
        {
            int listenerCount, i;
            RepositoryUpdatedEventHandler listener;
            PostedEvent eventDesc; //Reference to the updated event that updates an item state

            // Holding the lock only guards the loop that posts the notices. Listeners run later,
            // when the event queue delivers them.
            lock (repositoryUpdatedListenerList)
            {
                // The count is read once, and the list cannot change inside the lock through the
                // callback path.
                listenerCount = repositoryUpdatedListenerList.Count;
                for (i = 0; i < listenerCount; i++) //Using Step Size 1 we do not need the step command -> i=i+1
                {
                    listener = repositoryUpdatedListenerList[i];
                    /* catch all exceptions; errors in one's code shouldn't cause havoc in another application's code */
                    try
                    {
                        // Each notice carries this connection as its sender.
                        // RemoveRepositoryUpdatedHandler is passed as the removal callback for
                        // this listener.
                        eventDesc = new PostedEvent(listener, new object[] { this }, RemoveRepositoryUpdatedHandler);
                        // A failure to post for one listener is swallowed, so the rest still get
                        // their notice.
                        PostedEventQueue.EventQueue.PostEvent(eventDesc);
                    }
                    catch (Exception)
                    { 
                    }
                }
            }
        }

        #endregion

        #region IDICOMDirGenerate Members

        /// <summary>
        /// Trigger the working of the DICOMDIRGenerator
        /// A new Generation of DICOMDIR on a DICOMMedia is performed
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="progressListener">Progress for percentage computation</param>
        public virtual void DicomDirGenerate(string filePath, IProgressListener progressListener)
        {
            // Only a lower connection that supports DICOMDIR generation is used. Any other ends in
            // NativeNotProvides.
            if (nativeConnection is IDICOMDirGenerate)
            {
                // A FailException from the lower connection is rethrown as an IOException that
                // keeps the message and the original as inner exception. Other exception types
                // pass through unchanged.
                try
                {
                    ((IDICOMDirGenerate)nativeConnection).DicomDirGenerate(filePath, progressListener);
                }
                catch (FailException IOEx)
                {
                    // Callers of this overload must therefore catch IOException rather than
                    // FailException.
                    throw new IOException(IOEx.Message, IOEx);
                }
            }
            else
            {
                // The argument names the missing interface, and explains it as a connection that
                // is not DICOM media.
                NativeNotProvides("IDICOMDirGenerate (not DICOM-Media)");
            }
        }

        /// <summary>
        /// Trigger the working of the DICOMDIRGenerator
        /// A new Generation of DICOMDIR on a DICOMMedia is performed
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="progressListener">Progress for percentage computation</param>
        /// <param name="patientDetails">The list of patient weight details</param>
        public void DicomDirGenerate(string filePath, IProgressListener progressListener, List<string[]> patientDetails)
        {
            // Unlike the two-argument overload, a FailException is not wrapped here, and this
            // method is not virtual.
            if (nativeConnection is IDICOMDirGenerate)
            {
                ((IDICOMDirGenerate)nativeConnection).DicomDirGenerate(filePath, progressListener, patientDetails);
            }
            else
            {
                NativeNotProvides("IDICOMDirGenerate (not DICOM-Media)");
            }
        }
        /// <summary>
        /// Trigger the DICOMDIRGenerator working - extension of already existing DICOMDIR.
        /// A new Generation of DICOMDIR on a DICOMMedia is performed, taking also the existing
        /// dicomdir content into consideration
        /// </summary>
        /// <param name="filePath">File path</param>
        public virtual void DicomDirExtend(string filePath)
        {
            // DicomDirExtend also lets a FailException through unwrapped.
            if (nativeConnection is IDICOMDirGenerate)
            {
                ((IDICOMDirGenerate)nativeConnection).DicomDirExtend(filePath);
            }
            else
            {
                // Same failure as DICOMDIR generation when the lower connection lacks the
                // interface.
                NativeNotProvides("IDICOMDirGenerate (not DICOM-Media)");
            }
        }
        #endregion

    }
}
