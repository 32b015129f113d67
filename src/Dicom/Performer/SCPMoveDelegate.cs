/*
 * Carries out a DICOM C-MOVE request on the service side by building input parameters for either a
 * DICOM copy or a network export transfer. The transfer then runs either as a performer started
 * directly or as a job submitted to a queue. Perform builds the parameters, starts the work and
 * blocks on waitStatusMonitor until a status event handler marks the transfer finished, while
 * MoveCancel can be set from another thread to abort it. Progress events feed
 * ProcessStoreResponses, which counts per-object store responses from a shared session table, and
 * SendPendingResponse, which pushes interim counts to the source connection. When the wait ends,
 * the final counts and a status derived by SetMoveStatus are reported and written as the command's
 * response.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Interfaces.Job;
    using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
    using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using Exceptions = Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
    using System.Threading;
    using Zentevik.EvvaVex.Public.InformationModels;

    /// <summary>
    /// This class is in charge of protocol actions for SCP move 
    /// invocation.  It will take values from the incoming invocation
    /// and start an appropriate transfer performer or job
    /// </summary>
    public class SCPMoveDelegate
    {
        /// <summary>
        /// Reading of the next request is switched on for the duration of Perform, so that a cancel
        /// arriving on the association can be received while this thread is blocked waiting, and
        /// switched off afterwards.
        /// </summary>
        private IEnableReadNextRequest readForCancelRequest;
        private IDaemonCmd extendedCmd;
        /// <summary>
        /// Holds the constructor's source connection cast to IDataRepositoryConnection; it is cast
        /// again to IMoveSCP to get the requested UIDs and ROIDs, and to IDICOMMoveResult to report
        /// sub-operation counts.
        /// </summary>
        private IDataRepositoryConnection sourceConnection;
        private IDataRepositoryConnection targetConnection;
        private IDataSinkConnection relatedImageRepositoryConnection;
        /// <summary>
        /// When null, Perform creates and starts a performer itself; otherwise it submits a job to
        /// this queue and follows it through job events.
        /// </summary>
        private IJobQueue queueForTransfer;
        private static Wall myWall = Wall.RootGetWall("DICOMSCPPerformer");
        /// <summary>
        /// Interval between pending responses in milliseconds, read in seconds and multiplied by
        /// 1000, so the default 3 gives 3000. A value of 0 sends on every event, and a negative
        /// value disables progress handling on the performer path and pending sends on both paths.
        /// </summary>
        private static long pendingResponseInterval = Wall.RootGetInt("MoveSCP", "pendingResponseInterval", 3) * 1000L;
        /// <summary>
        /// The settings from here to latestDateTimeFromNow are used only when a job is submitted;
        /// the two window offsets are seconds added to the current time, giving by default a window
        /// from now to 60 seconds later.
        /// </summary>
        private static int priority = Wall.GetInt(myWall, "Priority", 100);
        private static string submitter = Wall.GetString(myWall, "Submitter", "PSC");
        private static int retainTime = Wall.GetInt(myWall, "RetainTime", 1800);
        private static int earliestDateTimeFromNow = Wall.GetInt(myWall, "EarliestDateTimeFromNow", 0);
        private static int latestDateTimeFromNow = Wall.GetInt(myWall, "LatestDateTimeFromNow", 60);

        /// <summary>
        /// Set true before the transfer starts and cleared by a completion handler under
        /// waitStatusMonitor; Perform keeps waiting while it stays true.
        /// </summary>
        private bool waitStatus = true;
        /// <summary>
        /// Guards waitStatus, cancelMove and the performer or job reference; Perform waits on it
        /// and the completion handlers pulse it.
        /// </summary>
        private object waitStatusMonitor = new object();
        /// <summary>
        /// Set through MoveCancel, checked before starting and after waiting, and reset to false at
        /// the end of Perform so that a later move on this object starts uncancelled.
        /// </summary>
        private bool cancelMove = false;
        private IDataObject sinkConfigData;
        private IBroker contextBroker;
        private IPerformer performer;
        private IJob newSCPJob = null;
        /// <summary>
        /// Response status built up during Perform and written to the command at the end.
        /// </summary>
        private ushort moveStatus;
        private IDataObject inParameters = null;
        private bool moveAsDicomCopy = false;

        private String converterCOMCLSID;

        /// <summary>
        /// These counters feed both the pending and the final results, and ProcessStoreResponses
        /// increments them from the store responses in the session table.
        /// </summary>
        private int successfulSubOperations = 0;
        private int failedSubOperations = 0;
        private int warningSubOperation = 0;
        /// <summary>
        /// Key into SessionStore, set to this object's hash code as a string when the parameters
        /// are built and cleared when the transfer signs off.
        /// </summary>
        private string performerSessionID = null;

        /// <summary>
        /// remember last progress value for pending responses
        /// </summary>
        private int previousProgressValue = -1;

        /// <summary>
        /// remember the timestamp of the last pending response sent
        /// </summary>
        private long previousPendingSendStamp = 0;

        /// <summary>
        /// SOP instance UIDs of store responses with failure status, passed along with the counters
        /// to SetMoveResult.
        /// </summary>
        private System.Collections.ArrayList failedSOPList = new System.Collections.ArrayList();

        /// <summary>
        /// creates a simpel handler, which answers with
        /// SUCCESS on success and FAILEDIDENTIFIER on failure
        /// </summary>
        public SCPMoveDelegate(
            IEnableReadNextRequest cancelRequest,
            IDaemonCmd newExtendedCmd,
            IDataSourceConnection newSourceConnection,
            IDataSinkConnection newRelatedImageRepositoryConnection,
            IDataObject newsinkConfigData,
            IDataRepositoryConnection newTargetConnection,
            IJobQueue transferQueue,
            bool isDicomCopy,
            String newconverterCOMCLSID)
        {
            // Only stores references and reads the default broker; nothing is validated here, and
            // a null target connection is detected only when Perform runs.
            this.readForCancelRequest = cancelRequest;
            this.extendedCmd = newExtendedCmd;
            this.sinkConfigData = newsinkConfigData;

            // The source connection must also implement IDataRepositoryConnection, IMoveSCP and
            // IDICOMMoveResult, because this cast and the later ones are unchecked and fail with
            // an invalid cast at run time otherwise.
            this.sourceConnection = (IDataRepositoryConnection)newSourceConnection;

            this.relatedImageRepositoryConnection = newRelatedImageRepositoryConnection;
            this.targetConnection = newTargetConnection;


            this.contextBroker = Broker.GetBroker("DEFAULT");
            this.queueForTransfer = transferQueue;
            this.moveAsDicomCopy = isDicomCopy;
            this.converterCOMCLSID = newconverterCOMCLSID;
        }

        /// <summary>
        /// This is the handler; it runs the move and sets the
        /// resulting response status on the command
        /// </summary>
        public virtual void Perform()
        {
            // Without a target repository nothing can be queried, so the command gets 0xC000 and
            // no transfer, result report or cancel reading takes place.
            if (targetConnection == null)
            {
                extendedCmd.Response = 0xC000;
                return;
            }

            // Starts as SUCCESS; the catch blocks below call SetMoveStatus only while it is still
            // SUCCESS, so a status set earlier, such as FAILEDMOVEDESTINATION, is kept.
            moveStatus = DICOMResponse.SUCCESS;
            try
            {
                // The helpers call Init on this object and fill it, so it must exist before either
                // runs; the export helper may replace it with a converter's result.
                inParameters = (IDataObject)contextBroker.CreateInstance("IDataObject");
                String performerType = null;

                // The performer type name also serves as both job type and job name when the move
                // is submitted to a queue.
                if (moveAsDicomCopy == true)
                {
                    performerType = "DICOMCopy";
                    inParameters = CreateDicomCopyInParams();
                }
                else
                {
                    performerType = "ExportNetwork";
                    inParameters = CreateExportPerformerInParams();
                }

                readForCancelRequest.EnableRead(true);
                if (queueForTransfer == null)
                {
                    // Direct path: the performer's status and progress events call back into this
                    // object, so the handlers are attached before Start.
                    IPerformerFactory factory = (IPerformerFactory)Factory.CreateInstance("PerformerFactory");
                    performer = factory.CreatePerformerOfType(performerType);
                    performer.SetStartValues(inParameters, 0, PerformerRunMode.Cancel);
                    waitStatus = true;
                    ((IPerformerEvents)performer).PerformerChanged += OnPerformerChanged;
                    if (pendingResponseInterval >= 0)
                    {
                        ((IPerformerProgressEvents)performer).PerformerProgressChanged += OnPerformerProgressChanged;
                        // Sets the reference point for the first pending-response interval;
                        // Environment.TickCount counts milliseconds.
                        previousPendingSendStamp = Environment.TickCount;
                    }

                    try
                    {
                        lock (waitStatusMonitor)
                        {
                            // If MoveCancel was set before this point, the transfer is never
                            // started and the cancel branch below reports CANCEL.
                            if (cancelMove == false)
                            {
                                performer.Start();
                                while (waitStatus)
                                {
                                    // Monitor.Wait releases the lock while blocked, which lets the
                                    // event handlers and MoveCancel enter it; the loop re-checks
                                    // waitStatus after every pulse.
                                    System.Threading.Monitor.Wait(waitStatusMonitor);
                                }
                            }

                            // A cancel overrides whatever status the transfer ended with, and the
                            // finally block then skips SetMoveStatus for a CANCEL status.
                            if (cancelMove == true)
                            {
                                if (LogEvent.moveSCP.isOn)
                                {
                                    Log.LogInfo(LogEvent.moveSCP, "Cancelling Move in SCPMoveDelegate");
                                }

                                moveStatus = DICOMResponse.CANCEL;
                            }
                        }
                    }
                    catch (Exceptions.JobException e)
                    {
                        // A job exception from the performer is only logged, leaving moveStatus
                        // for the finally block to settle from the performer's output.
                        Log.LogUserRecoverableError(LogEvent.moveSCP, "Performer for transfer in SCPMoveDelegate failed: " + e.Message,
                                                    e);
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
                else
                {
                    // Queued path: the job gets the configured priority, submitter and retain
                    // time, and a start window from now plus earliestDateTimeFromNow to now plus
                    // latestDateTimeFromNow seconds.
                    waitStatus = true;
                    DateTimeUtil earliest = new DateTimeUtil(DateTimeUtil.Now());
                    DateTimeUtil latest = new DateTimeUtil(DateTimeUtil.Now());
                    latest = latest.AddSeconds(latestDateTimeFromNow);
                    earliest = earliest.AddSeconds(earliestDateTimeFromNow);
                    try
                    {
                        lock (waitStatusMonitor)
                        {
                            if (cancelMove == false)
                            {
                                // Submitting and subscribing inside the lock keeps handlers
                                // running on other threads out of the monitor until this thread
                                // reaches Wait.
                                newSCPJob = queueForTransfer.SubmitJob(performerType, performerType, inParameters, priority, submitter,
                                    earliest.ToString(), latest.ToString(), retainTime);
                                ((IJobEvents)newSCPJob).JobChanged += OnJobChanged;
                                while (waitStatus)
                                {
                                    System.Threading.Monitor.Wait(waitStatusMonitor);
                                }
                            }

                            if (cancelMove == true)
                            {
                                if (LogEvent.moveSCP.isOn)
                                {
                                    Log.LogInfo(LogEvent.moveSCP, "Cancelling Move in SCPMoveDelegate");
                                }

                                moveStatus = DICOMResponse.CANCEL;
                            }
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
            }
            catch (Exceptions.AbsorbedException e)
            {
                // An AbsorbedException, thrown when the configured converter returns null, ends
                // the move without any transfer and still reports SUCCESS.
                moveStatus = DICOMResponse.SUCCESS;
                Log.LogWarning(LogEvent.moveSCP, e.ToString(), e);

            }
            catch (Exceptions.NotPresentException e)
            {
                // The status is derived from the cancel state or from performer or job output only
                // when no earlier step has already set a specific failure status.
                if (moveStatus == DICOMResponse.SUCCESS)
                    SetMoveStatus();
                Log.LogUserRecoverableError(LogEvent.moveSCP, "Performer in SCPMoveDelegate failed: " + e.Message, e);
            }
            catch (Exceptions.NoConnectionException e)
            {
                if (moveStatus == DICOMResponse.SUCCESS)
                    SetMoveStatus();
                Log.LogUserRecoverableError(LogEvent.moveSCP, "Performer in SCPMoveDelegate failed: " + e.Message, e);
            }
            catch (Exception e)
            {
                if (moveStatus == DICOMResponse.SUCCESS)
                    SetMoveStatus();
                Log.LogStackTrace(LogEvent.moveSCP, e);
                Log.LogNonRecoverableError(LogEvent.moveSCP, "problem in SCPMoveDelegate: " + e.GetType().FullName, e);
            }
            finally
            {
                if (performer != null)
                {
                    // Remaining sub-operations are reported only for a cancelled move, as
                    // completion minus progress, so 10 minus 4 gives 6; otherwise 0 is reported.
                    int remainingSubOperations = (moveStatus == DICOMResponse.CANCEL) ? (performer.Completion - performer.Progress) : 0;

                    ((IDICOMMoveResult)sourceConnection).SetMoveResult(successfulSubOperations, failedSubOperations, warningSubOperation,
                        remainingSubOperations, failedSOPList);

                    // A move that was not cancelled gets its final status from the performer
                    // output here, which can replace a status set in the catch blocks.
                    if (moveStatus != DICOMResponse.CANCEL)
                    {
                        SetMoveStatus();
                    }

                    try
                    {
                        // Destroy comes after SetMoveStatus, because that call reads the
                        // performer's OutParameters.
                        performer.Destroy();
                    }
                    catch (Exceptions.JobException e)
                    {
                        Log.LogUserRecoverableError(LogEvent.moveSCP, "Failed to 'Destroy()' Performer in SCPMoveDelegate", e);
                    }
                }
                else if (newSCPJob != null)
                {
                    // Same reporting as above for the queued path, using the job's progress values
                    // and output.
                    int remainingSubOperations = (moveStatus == DICOMResponse.CANCEL) ? (newSCPJob.Completion - newSCPJob.Progress) : 0;
                    ((IDICOMMoveResult)sourceConnection).SetMoveResult(successfulSubOperations, failedSubOperations, warningSubOperation,
                        remainingSubOperations, failedSOPList);
                    if (moveStatus != DICOMResponse.CANCEL)
                    {
                        SetMoveStatus();
                    }
                }
                else
                {// Distribution cache miss 
                    ((IDICOMMoveResult)sourceConnection).SetMoveResult(0, 0, 0, 0, null);
                }
            }
            // The response is written only after every path above, failures included, has settled
            // moveStatus.
            readForCancelRequest.EnableRead(false);
            extendedCmd.Response = moveStatus;
            lock (waitStatusMonitor)
            {
                if (cancelMove) cancelMove = false;
            }
        }

        /// <summary>
        /// Cancels the move in progress
        /// </summary>
        public virtual bool MoveCancel
        {
            set
            {
                // The value is stored and a cancel request goes to the running performer, or else
                // to the submitted job; if neither exists yet only the flag changes, which stops
                // Perform from starting the transfer.
                lock (waitStatusMonitor)
                {
                    this.cancelMove = value;
                    if (performer != null)
                    {
                        ((ICancel)performer).CancelRequest();
                    }
                    else if (newSCPJob != null)
                    {
                        newSCPJob.Cancel();
                    }
                }
            }
        }


        private IDataObject CreateExportPerformerInParams()
        {
            if (LogEvent.moveSCP.isOn)
            {
                Log.LogInfo(LogEvent.moveSCP, "Fetching the ROIDS");
            }

            // Reinitialises the object created in Perform as export parameters before any value is
            // written into it.
            inParameters.Init("ExportNetworkInParameters");

            // The ROIDs are queried before the target is resolved, so a query failure surfaces
            // before an unknown destination does.
            IDataROIDArray roidsArr = GetSelectedROIDs();
            InitSourceRepository();
            InitTargetRepository();
            // A null or empty ROID list fails the move; with no performer or job yet, Perform's
            // catch then derives 0xC000 through SetMoveStatus.
            if (roidsArr == null || ((IDataAttributeValue)roidsArr).NrOfElements <= 0)
            {
                String message = "Nothing to move: the target-query resulted in an empty list of ROIDS";
                Log.LogNonRecoverableError(LogEvent.moveSCP, message);
                throw new Exceptions.FailException(message);
            }

            ((IDataObjectWriteAccess)inParameters).SetDataROID(805380100u, 18, -1,
                roidsArr.GetElementsRange(0, ((IDataAttributeValue)roidsArr).NrOfElements - 1));


            // The session ID stored in the parameters is the same key ProcessStoreResponses uses
            // to find store responses in SessionStore.
            performerSessionID = this.GetHashCode().ToString();
            DAIUtil.SetStringValue(inParameters, 1073833226u, performerSessionID);

            if (this.converterCOMCLSID != null)
            {
                if (LogEvent.moveSCP.isOn)
                {
                    Log.LogInfo(LogEvent.moveSCP, "Fetching the ROIDS from the configured PlugIn");
                }

                // An optional converter, created from the configured identifier, may replace the
                // whole parameter object.
                IConversion converter =
                    (IConversion)Factory.CreateInstance(this.converterCOMCLSID);

                if (converter != null)
                {

                    IDataObject newInParamsFromPlugin = null;

                    try
                    {
                        newInParamsFromPlugin = converter.Convert(inParameters);
                    }
                    catch (Exceptions.FailException e)
                    {
                        // On a converter failure the status is fixed first and the exception is
                        // rethrown wrapped; with no performer or job yet this yields 0xC000.
                        SetMoveStatus();
                        string message = "Fail Exception occured while getting the ROIDs from the configured plugIn";
                        Log.LogNonRecoverableError(LogEvent.moveSCP, message, e);
                        throw new Exceptions.FailException(message, e);
                    }

                    // A non-null result replaces inParameters, so the session ID, ROIDs and
                    // destination set above remain only if the converter carried them over.
                    if (newInParamsFromPlugin != null)
                        inParameters = newInParamsFromPlugin;
                    else
                    {
                        Log.LogWarning(LogEvent.moveSCP, "The Configured PlugIn returned null");
                        throw new Exceptions.AbsorbedException();
                    }
                }
                else
                {
                    Log.LogNonRecoverableError(LogEvent.moveSCP, "The PlugIn Configured is invalid");
                    throw new Exceptions.FailException("The PlugIn Configured is invalid");
                }
            }

            return inParameters;
        }

        private IDataObject CreateDicomCopyInParams()
        {
            if (LogEvent.moveSCP.isOn)
            {
                Log.LogInfo(LogEvent.moveSCP, "Getting the file Names");
            }

            // The session ID and destination are written before the repository type is examined,
            // so an unknown destination fails before any file names are resolved.
            inParameters.Init("DicomCopyInParams");
            performerSessionID = this.GetHashCode().ToString();
            DAIUtil.SetStringValue(inParameters, 1073833226u, performerSessionID);
            InitTargetRepository();


            String[] filesArr = null;
            String[] roidsArr = null;
            IDataRepositoryConnection selectedRepository = null;
            // Prefers the related image repository connection itself when it can map UIDs or
            // ROIDs, then a push extension's wrapped connection; anything else ends in
            // FailMoveExecution, which throws.
            if ((this.relatedImageRepositoryConnection is IDICOMUIDToFileName) ||
                (this.relatedImageRepositoryConnection is IDICOMROIDToFileName) ||
                (this.relatedImageRepositoryConnection is IRoidToDicomObject))
            {
                selectedRepository = (IDataRepositoryConnection)this.relatedImageRepositoryConnection;
            }
            else
            {
                if (this.relatedImageRepositoryConnection is IPushExtension)
                {
                    IDataRepositoryConnection wrappedDataRepositoryConnection =
                        ((IPushExtension)this.relatedImageRepositoryConnection).RepositoryConnection;
                    if ((wrappedDataRepositoryConnection is IDICOMUIDToFileName) ||
                        (wrappedDataRepositoryConnection is IDICOMROIDToFileName) ||
                        (wrappedDataRepositoryConnection is IRoidToDicomObject))
                    {
                        selectedRepository = wrappedDataRepositoryConnection;
                    }
                    else
                    {
                        FailMoveExecution();
                    }
                }
                else
                {
                    FailMoveExecution();
                }
            }

            if (selectedRepository != null)
            {
                // The UID-to-file-name interface takes precedence when a repository implements
                // several of them; the other two both use ROIDs from the target query.
                if (selectedRepository is IDICOMUIDToFileName)
                {
                    string[][] UIDS = ((IMoveSCP)this.sourceConnection).UIDS;
                    filesArr = ((IDICOMUIDToFileName)selectedRepository).ConvertUIDToFileName(UIDS);
                }
                else if ((selectedRepository is IDICOMROIDToFileName) || (selectedRepository is IRoidToDicomObject))
                {
                    IDataROIDArray roidsIS = GetSelectedROIDs();
                    roidsArr = roidsIS.GetElementsRange(0, ((IDataAttributeValue)roidsIS).NrOfElements - 1);
                }
            }
            // The source file set value is written only after a repository was chosen, so it is
            // not set when selection fails.
            InitSourceRepository();
            // At most one of the two arrays is filled; if the chosen conversion produced neither,
            // the move fails.
            if (filesArr == null && roidsArr == null)
            {
                String message = "Nothing to move: Selected Roids/Filelist is empty";
                Log.LogNonRecoverableError(LogEvent.moveSCP, message);
                throw new Exceptions.FailException(message);
            }

            // The individual file names or ROIDs are logged only when the move log event is on.
            if (LogEvent.moveSCP.isOn)
            {
                if (filesArr != null)
                {
                    Log.LogInfo(LogEvent.moveSCP, "Following File Names Obtained");
                    for (int i = 0; i < filesArr.Length; i++)
                    {
                        Log.LogInfo(LogEvent.moveSCP, filesArr[i] + "\n");
                    }
                }
                else
                {
                    Log.LogInfo(LogEvent.moveSCP, "Following Roids Obtained");
                    for (int i = 0; i < roidsArr.Length; i++)
                    {
                        Log.LogInfo(LogEvent.moveSCP, roidsArr[i] + "\n");
                    }
                }
            }
            // File names and ROIDs go into different parameters, so the copy performer receives
            // only the list that was produced.
            if (filesArr != null)
            {
                DataItemsFactoryUtil.SetIStringArray((IDataObjectWriteAccess)inParameters, 805380123u,
                    filesArr);
            }
            else
            {
                DataItemsFactoryUtil.SetIDataROIDArray((IDataObjectWriteAccess)inParameters, 805380100u, roidsArr);
            }
            return inParameters;
        }
        virtual public void OnJobChanged(IJob job, JobStatus status, System.Int32 progress, System.Int32 completion)
        {
            // Holding the monitor keeps counters and waitStatus consistent with Perform and
            // MoveCancel. Completed, Failed and Cancelled end the wait; Stopped ends it only after
            // a cancel was requested, so an uncancelled stop leaves Perform waiting.
            lock (waitStatusMonitor)
            {
                ProcessStoreResponses(progress, completion);
                if (status == JobStatus.Completed || status == JobStatus.Failed || (status == JobStatus.Stopped && cancelMove) ||
                    (status == JobStatus.Cancelled))
                {
                    if (LogEvent.moveSCP.isOn)
                    {
                        Log.LogInfo(LogEvent.moveSCP, "transfer performer in Move Delegate signed off ");
                    }

                    // The delay happens while the monitor is still held, so Perform and MoveCancel
                    // stay blocked until it ends.
                    if (status == JobStatus.Stopped)
                    {
                        try
                        {
                            // sleep for 5 seconds 
                            Thread.Sleep(new TimeSpan(50 * 1000 * 1000));
                        }
                        catch (Exception)
                        {
                            // omit..
                        }
                    }

                    // The session table is removed and the ID cleared before PulseAll wakes
                    // Perform, which then reports the counters gathered so far.
                    waitStatus = false;
                    SessionStore.Instance.RemoveSessionTable(performerSessionID);
                    performerSessionID = null;
                    Monitor.PulseAll(waitStatusMonitor);
                }
                else if (status == JobStatus.Running)
                {
                    // On the queued path pending responses are sent only from Running status
                    // events, since no progress event is subscribed for jobs.
                    SendPendingResponse(progress, completion);
                }
            }
        }

        virtual public void OnPerformerChanged(IPerformer performer, PerformerStatus status, System.Boolean hanging)
        {
            // Done, Error, or Stopped after a cancel end the wait; any other status, including
            // Stopped without a cancel, is ignored. This handler does no counting; the counters
            // come from the progress handler.
            lock (waitStatusMonitor)
            {
                if ((status == PerformerStatus.Done) || (status == PerformerStatus.Error)
                    || ((status == PerformerStatus.Stopped) && cancelMove))
                {
                    if (LogEvent.moveSCP.isOn)
                    {
                        Log.LogInfo(LogEvent.moveSCP, "performer in Move Delegate signed off ");
                    }

                    try
                    {
                        if (status == PerformerStatus.Stopped)
                        {
                            try
                            {
                                // sleep for 5 seconds 
                                Thread.Sleep(new TimeSpan(50 * 1000 * 1000));
                            }
                            catch (Exception)
                            {
                                // omit..
                            }
                        }
                    }
                    catch (Exceptions.JobException e)
                    {
                        Log.LogUserRecoverableError(LogEvent.moveSCP, "Failed to 'Destroy()'Performer in SCPMoveDelegate", e);
                        SetMoveStatus();
                    }

                    waitStatus = false;
                    SessionStore.Instance.RemoveSessionTable(performerSessionID);
                    performerSessionID = null;
                    Monitor.PulseAll(waitStatusMonitor);
                }
            }
        }

        virtual public void OnPerformerProgressChanged(IPerformer performer, int progress, int completion,
            Public.Interfaces.DataAccess.DataObject.IDataObject ignoreOutParam)
        {
            // Subscribed only when pendingResponseInterval is not negative, so on the performer
            // path the counters change only through this handler. It takes no lock itself;
            // SendPendingResponse locks only around the report.
            ProcessStoreResponses(progress, completion);
            SendPendingResponse(progress, completion);
        }

        private void SendPendingResponse(int progress, int completion)
        {
            bool send = false;

            if (pendingResponseInterval >= 0)
            {
                // With an interval of 3000 and the last send at tick 10000, a call at 12500 sends
                // nothing and a call at 13100 sends and moves the stamp to 13100.
                if (pendingResponseInterval == 0)
                {
                    send = true;
                }
                else
                {
                    long newStamp = Environment.TickCount;
                    long elapsed = newStamp - previousPendingSendStamp;

                    if (elapsed > pendingResponseInterval)
                    {
                        // The stamp advances whenever the interval has passed, even if the
                        // remaining-count check below then suppresses the report.
                        previousPendingSendStamp = newStamp;
                        send = true;
                    }
                }
            }

            if (send)
            {
                // For example, progress 4 of completion 10 reports 6 remaining, while progress 0,
                // or 1 or fewer remaining, are not reported.
                int remainingSubOperations = completion - progress;

                //For Move sub operations remaining = 1 is not correct value unless there is a timeout,
                //with subops remaining = 1 all move consoles will present back "move session failed" ....
                if ((progress > 0) && (remainingSubOperations > 1))
                {
                    lock (waitStatusMonitor)
                    {
                        // No interim result is pushed once a cancel has been requested, which
                        // leaves the final report to Perform.
                        if (cancelMove == false)
                        {
                            ((IDICOMMoveResult)this.sourceConnection).SetMoveResult(successfulSubOperations, failedSubOperations,
                                warningSubOperation, remainingSubOperations, this.failedSOPList);
                        }
                    }
                }
            }
        }

        private void ProcessStoreResponses(int progress, int completion)
        {
            // Reads the store responses recorded under this move's session ID and counts each one
            // once, by status. previousProgressValue is the index of the last counted response, so
            // each call continues after it and stops at the current progress or at the end of the
            // list.
            Dictionary<int, object> sessionTable = SessionStore.Instance[performerSessionID];

            if (sessionTable != null)
            {
                object respObj = null;
                sessionTable.TryGetValue((int)SupportedSessionData.DicomResponses, out respObj);

                ArrayList responses = ((ArrayList)respObj);

                if (responses != null)
                {
                    // checking for deviating number of responses, because of a canceled transfer
                    lock (responses)
                    {
                        // Starting at -1 with progress 3 and five responses, indices 0 to 2 are
                        // counted and previousProgressValue becomes 2; a later call with progress
                        // 5 counts indices 3 and 4.
                        for (int currentIndex = previousProgressValue + 1; currentIndex < responses.Count && currentIndex < progress; currentIndex++)
                        {
                            DICOMResponse response = (DICOMResponse)responses[currentIndex];
                            if (response != null)
                            {
                                switch (response.GetStatusType())
                                {
                                    case DICOMResponse.DICOMStatus.Success: successfulSubOperations++;
                                        break;
                                    case DICOMResponse.DICOMStatus.Warning: warningSubOperation++;
                                        break;
                                    case DICOMResponse.DICOMStatus.Failure: failedSOPList.Add(response.SOPInstanceUID);
                                        failedSubOperations++;
                                        break;
                                    default:
                                        // An unknown status type is not counted, but its index is
                                        // still marked as processed.
                                        break;
                                }
                            }
                            else
                            {
                                //Interpret it as Succeess....the responses which are not here yet may generate warning
                                successfulSubOperations++;
                            }
                            // Advances by one for each visited index, whatever its status, so no
                            // index is counted twice.
                            previousProgressValue = previousProgressValue + 1;
                        }
                    }
                }
            }
            else
            {
                // Without a session table, all progress is treated as successful, and this
                // replaces the count instead of adding to it.
                successfulSubOperations = progress;
            }
        }

        public virtual IDaemonCmd ExtendedCommand
        {
            set
            {
                // Replaces the command whose request supplies the destination and whose Response
                // Perform writes at the end.
                extendedCmd = value;
            }
        }


        private void InitSourceRepository()
        {
            string fileSetUID = null;
            // Copies a value from the sink configuration into the parameters; it writes into
            // inParameters and so must run after that object's Init.
            fileSetUID = DAIUtil.GetStringValue(sinkConfigData, 805376089u);

            IConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)inParameters, 805380101u, fileSetUID);
        }

        private void InitTargetRepository()
        {
            IDataObject requestCommand = extendedCmd.RequestCommand;
            // The destination is read from the request command and looked up as a configured DICOM
            // network repository, and a value read from that configuration is written into the
            // parameters.
            String destinationIP = DAIUtil.GetStringValue(requestCommand, 1536u);

            IConfigurationAccessLayer setting = Factory.ConfigurationAccessLayer;

            IDataObject netWorkRepositoryConfig = setting.GetDICOMNetworkRepository(destinationIP);
            String AETDestination = null;
            if (netWorkRepositoryConfig != null)
            {
                AETDestination = DAIUtil.GetStringValue(netWorkRepositoryConfig, 805376089u);
            }
            else
            {
                // The status is set before throwing, so Perform's catch sees a non-SUCCESS status
                // and keeps FAILEDMOVEDESTINATION instead of deriving a new one.
                moveStatus = DICOMResponse.FAILEDMOVEDESTINATION;
                throw new Exceptions.FailException("Move Destination is Unknown");
            }
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)inParameters, 805380097u, AETDestination);
        }

        private void FailMoveExecution()
        {
            // Always throws, so the callers in CreateDicomCopyInParams never continue past it; it
            // logs under the performer event, not the move event.
            String ex = "Source connection does not support IDICOMUIDToFileName/IDICOMROIDToFileName/IRoidToDicomObject interface";
            Log.LogNonRecoverableError(LogEvent.performer, ex);
            throw new Exceptions.FailException(ex);
        }

        private void SetMoveStatus()
        {
            // Checks in order a cancel, then the performer's output, then the job's output, and
            // otherwise sets 0xC000; the first one that applies decides.
            if (moveStatus == DICOMResponse.CANCEL || cancelMove == true)
            {
                moveStatus = DICOMResponse.CANCEL;
            }
            else if (performer != null && performer.OutParameters != null)
            {
                SubErrorCodeHandler(performer.OutParameters);
            }
            else if (this.newSCPJob != null && this.newSCPJob.OutParameters != null)
            {
                SubErrorCodeHandler(newSCPJob.OutParameters);
            }
            else
            {
                moveStatus = 0xC000;
            }
        }


        private void SubErrorCodeHandler(IDataObject theOutputParams)
        {
            if (theOutputParams != null)
            {
                bool status = false;
                // Performer status 0 gives SUCCESS, or MOVESUCCESS when warnings were counted;
                // 12289 gives MOVESUCCESS if any sub-operation succeeded and FAILEDIDENTIFIER
                // otherwise; any other value gives REFUSED. An absent value leaves moveStatus
                // unchanged.
                int subPerformerStatus = DAIUtil.GetInt32Value(theOutputParams, (UInt32)POSODOM.priPerformerStatus, ref status);
                if (status == true)
                {
                    switch (subPerformerStatus)
                    {
                        case 0:
                            if (warningSubOperation > 0)
                            {
                                moveStatus = DICOMResponse.MOVESUCCESS;
                            }
                            else
                            {
                                moveStatus = DICOMResponse.SUCCESS;
                            }
                            break;
                        case 12289:
                            if (successfulSubOperations > 0)
                            {
                                moveStatus = DICOMResponse.MOVESUCCESS;
                            }
                            else
                            {
                                moveStatus = DICOMResponse.FAILEDIDENTIFIER;
                            }
                            break;
                        default:
                            moveStatus = DICOMResponse.REFUSED;
                            break;
                    }//end of switch
                }
                // The error code is read second and, when present and equal to one of the three
                // job codes, overrides the status chosen from the performer status.
                int subPerformerErrorCode = DAIUtil.GetInt32Value(theOutputParams, (UInt32)JODOM.priStatusErrorCode, ref status);
                if (status == true)
                {
                    if (subPerformerErrorCode == JMSM.JOB_STATUS_ERROR)
                    {
                        moveStatus = DICOMResponse.MISTYPEDARGUMENT;
                    }
                    else if (subPerformerErrorCode == JMSM.JOB_STATUS_INTERUPTED)
                    {
                        moveStatus = DICOMResponse.CANCEL;
                    }
                    else if (subPerformerErrorCode == JMSM.JOB_STATUS_ACTIVE)
                    {
                        moveStatus = DICOMResponse.SUCCESS;
                    }
                }

            }
        }

        private IDataROIDArray GetSelectedROIDs()
        {

            IDataQueryExpressionFactory theDataQueryExpressionFactory = null;
            IDataQueryEvaluate theDataQueryEvaluator = null;
            IDataQueryItemsFactory theDataQueryItemsFactory = null;
            Zentevik.EvvaVex.Private.Base.Repository.Query.QueryController theDataQueryController = null;

            // Uses the target connection's own query interfaces when it implements all three;
            // otherwise a QueryController initialised on the target connection supplies them.
            if (targetConnection is IGetDataQueryExpressionFactory &&
                targetConnection is IDataQueryEvaluate &&
                targetConnection is IDataQueryItemsFactory)
            {
                theDataQueryExpressionFactory = ((IGetDataQueryExpressionFactory)targetConnection).DataQueryExpressionFactory;
                theDataQueryEvaluator = (IDataQueryEvaluate)targetConnection;
                theDataQueryItemsFactory = (IDataQueryItemsFactory)targetConnection;
            }
            else
            {
                if (theDataQueryController == null)
                {
                    theDataQueryController = new Zentevik.EvvaVex.Private.Base.Repository.Query.QueryController();
                    theDataQueryController.Init(targetConnection);
                }

                theDataQueryExpressionFactory = ((IGetDataQueryExpressionFactory)theDataQueryController).DataQueryExpressionFactory;
                theDataQueryEvaluator = (IDataQueryEvaluate)theDataQueryController;
                theDataQueryItemsFactory = (IDataQueryItemsFactory)theDataQueryController;
            }

            // Only the expression factory and the evaluator are checked before the source
            // connection runs the query.
            if (theDataQueryExpressionFactory == null)
            {
                String message = "Unable to obtain the QueryExpressionFactory from the target repository";
                Log.LogNonRecoverableError(LogEvent.moveSCP, message);
                throw new Exceptions.FailException("Unable to obtain the  QueryExpressionFactory from the target repository");
            }
            if (theDataQueryEvaluator == null)
            {
                String message = "Unable to obtain the IDataQueryEvaluate from the target repository";
                Log.LogNonRecoverableError(LogEvent.moveSCP, message);
                throw new Exceptions.FailException("Unable to obtain the  IDataQueryEvaluate from the target repository");
            }

            // The source connection, as IMoveSCP, builds and runs the ROID query with the target's
            // factories and evaluator; the export path treats a null or empty result as nothing to
            // move.
            IDataROIDArray selectedROIDs = ((IMoveSCP)this.sourceConnection).GetROIDS(theDataQueryExpressionFactory, theDataQueryItemsFactory,
                theDataQueryEvaluator);

            return selectedROIDs;
        }
    }
}
