using System;
using System.Collections;
using System.Collections.Generic;

using Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading;
using Zentevik.EvvaVex.Public.Exceptions;
using System.Globalization;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;

using System.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    /// <summary>
    /// Manages the scheduling of data needed to perform an action that needs to be
    /// executed by a performer.
    /// 	Performers are unaware of the rate at which datatypes are made available to them
    /// and are just expecting
    /// objects to be available according to an unknown ordering. Part of the expectation
    /// is that the Performer expects the next datatype to be available after a negotiable
    /// time interval.
    /// 	The PushScheduler enqueues all data to be pushed towards a DataSink. It delivers all data
    /// in a queue with which it was constructed to the DataSink.
    /// </summary>
    public class PushScheduler : ISuspendable
    {
        private const uint AbortOnTaskFailureTag = 805377176u;
        private const uint PiimOriginalRoidTag = 536940668u;
        private const uint SopInstanceUidTag = 524312u;
        private const uint ImagesTag = 268505103u;
        private const uint NrOfImagesTag = 268505104u;

        private const int TransferControlWrite = 1;
        private const int TransferControlClose = 2;

        private const int StopStatusFailed = 4;
        private const int FailCodeGeneral = 2;
        private const int FailCodeInConstraint = 4;
        private const int FailCodeUnableToProcess = 4098;
        private const int FailCodeDuplicateSop = 4100;
        private const int FailCodeNoResources = 4101;

        private IObjectQueue requestQueue;
        private IObjectQueue resultQueue;
        private IDataSinkConnection sinkConnection;
        private object failedDataObject = null;
        private ArrayList selectedROIDs;		// roids that will be sent as single frame image
        // even if MF transfer is preferred
        // and supported
        private ITransferProgressTracker transferProgressTracker;
        private bool cancelFlag; // set when ProgressListener.Cancel() is called


        private IDataObject lastPushedDataObject = null;
        private uint nrSFImages = 0; // nr of SFImages searched before a MF image was encontered
        // i.e. determines if MF scenario is possible

        private bool interactive = false;
        private int nrStopMarkers = 0;
        internal bool skipObjectsOnFailure = true;
        internal bool isExport;
        internal bool objectSkipped;
        private AuditTrailRecordGenerator auditRecordGenerator;  // may be null
        private bool auditTrailOn;

        private IList<string> skippedInstanceUIDs;



        /// <summary>
        /// Constructor needed for default construction by cerebrum containers
        /// will not build a working object though.
        /// </summary>
        private PushScheduler()
        {
        }

        /// <summary>
        /// Creates pushSchedule which will read data from the given providerQueue and
        /// will push this data into the given repositoryConnection.
        /// Pushschedule uses new Thread (PushThread) to forward the data from the providerQueue to the Repository.
        /// 
        /// </summary>
        /// <param name="name">Name of the pushSchedule</param>
        /// <param name="newRequestQueue">IObjectQueue used to push requests.</param>
        /// <param name="newResultQueue">IObjectQueue used to read events.</param>
        /// <param name="newRepositoryConnection">connection to the repository where DataObjects will be pushed.</param>
        internal PushScheduler(string name, IObjectQueue newRequestQueue, IObjectQueue newResultQueue,
            IDataSinkConnection newRepositoryConnection, string[] roidArray,
            ITransferProgressTracker tracker, bool newInteractive, bool exportCase,
            AuditTrailRecordGenerator auditGenerator, bool auditOn)
        {
            this.requestQueue = newRequestQueue;
            this.resultQueue = newResultQueue;

            sinkConnection = newRepositoryConnection;
            // The thread object is created here but is started only near the end of the
            // constructor, after the ROID list, the skip setting, the tracker and the interactive
            // flag are assigned, because the push loop reads those fields.
            PushThread pushSchedule = new PushThread(this, name);

            // A null roidArray throws here; an empty array leaves the selected list empty, so no
            // ROID is treated as excluded from multi-frame transfer.
            int roidCount = roidArray.Length;

            selectedROIDs = new ArrayList();
            for (int i = 0; i < roidCount; i++)
            {
                selectedROIDs.Add(roidArray[i]);
            }

            // check if skipOnFailure i.e. MISC_ABORTONTASKFAILURE is set to false 
            IDataObject configData = null;
            if (newRepositoryConnection is IConfiguration)
            {
                configData = ((IConfiguration)newRepositoryConnection).ConfigurationData;
                IList configDataList = new ArrayList(1);
                // The tag is searched through nested configuration objects, and only the first
                // match found is used.
                DAIUtil.FindTagInNestedDataObjects(configData, AbortOnTaskFailureTag, configDataList);
                if (configDataList.Count > 0)
                {
                    // A missing tag keeps the default of true; when the tag is present, any value
                    // other than "TRUE" (compared case-insensitively with the invariant culture)
                    // turns skipping off, so failed objects then abort the transfer.
                    skipObjectsOnFailure = (string.Compare(DAIUtil.GetStringValue((IDataObject)configDataList[0], AbortOnTaskFailureTag), "TRUE", true, CultureInfo.InvariantCulture) == 0);
                }
            }
            transferProgressTracker = tracker;
            interactive = newInteractive;
            // Export, audit generator and audit flag are assigned after the thread starts, so they
            // must be set before the first request is scheduled or the first object may be pushed
            // with their default values.
            pushSchedule.Start();
            isExport = exportCase;
            auditRecordGenerator = auditGenerator;
            auditTrailOn = auditOn;
        }

        /// <summary>
        /// Wrap the dataObject in a Pushable, so PushThread can recognise a Pushable
        /// and schedules it as a Forward.
        /// 
        /// </summary>
        /// <param name="dataObject">IDataObject that is to be 'PushScheduled'.</param>
        /// <param name="parentSeqNr">parentSeqNr of the given dataObject. Used to construct a ActionProgress.</param>
		/// <param name="TransferControl"></param>
        public virtual void ScheduleRequest(IDataObject dataObject, int parentSeqNr, int TransferControl)
        {
            requestQueue.Push(new PushableDataObject(dataObject, parentSeqNr, TransferControl));
        }

        /// <summary>
        /// Schedules runtime exception.
        /// </summary>
        /// <param name="problem">Exception that occured.</param>
        public virtual void ScheduleRequestProblem(Exception problem)
        {
            requestQueue.Push(problem);
        }
        /// <summary>
        /// 	Schedules an application exception.
        /// </summary>
        /// <param name="problem"></param>
        public virtual void ScheduleRequestProblem(ApplicationException problem)
        {
            requestQueue.Push(problem);
        }

        /// <summary>
        /// Schedules a marker.
        /// </summary>
        /// <param name="marker">Marker to be scheduled.</param>
        public virtual void ScheduleRequestMarker(string marker)
        {
            // Only an exact, case-sensitive "STOP" is counted here, while the push loop compares
            // "STOP" case-insensitively, so a marker such as "stop" clears the buffer without
            // changing the count.
            if (marker.Equals("STOP"))
            {
                // The count is raised when a STOP is scheduled and lowered when it is read back
                // from the result queue in Result, so it gives the number of STOP markers still in
                // flight.
                nrStopMarkers++;
            }
            requestQueue.Push(marker);
        }

        /// <summary>
        /// This method checked if the potentialProblem given to this method is an Exception.
        /// When this is the case, the Exception is rethrown in a FailException. FailExceptions are not in Cerebrum's stoppoint list
        /// and are not resolve into a RemoteErrors. this is crucial when ObjectQueues should be resolved into Returns,Fail or
        /// StopExceptions.
        /// </summary>
        /// <param name="potentialProblem">Either an Exceptions or an 'other' Object</param>
        private void ScreenProblem(object potentialProblem)
        {
            // Exceptions travel through the queues as ordinary items and are rethrown here wrapped
            // in a FailException; every other item is returned to the caller unchanged.
            if (potentialProblem is Exception)
            {
                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "Rethrowing queued RuntimeException " + ((Exception)potentialProblem).Message, ((Exception)potentialProblem));
                }
                else if (LogEvent.performer.IsOn)
                {
                    Log.LogStackTrace(LogEvent.performer, (Exception)potentialProblem);
                }
                throw new FailException("Rethrowing queued RuntimeException '[" + ((Exception)potentialProblem).GetType().Name + "]'", ((Exception)potentialProblem));
            }
        }

        /// <summary>
        /// Returns the dataObject where a failure occured when storing the object
        /// </summary>
        public virtual object FailedDataObject
        {
            get
            {
                return failedDataObject;
            }
        }

        public bool ObjectsSkipped
        {
            get
            {
                return objectSkipped;
            }
        }

        public IList<string> SkippedInstances
        {
            get { return skippedInstanceUIDs; }
        }

        /// <summary>
        /// Blocks until all data that has been scheduled has been pushed into the DataSink.
        /// </summary>
        /// <returns> scheduled object.</returns>
        public virtual object Result
        {
            get
            {
                if (resultQueue != null)
                {
                    // Blocks until the push thread delivers an item; a queued exception is
                    // rethrown by ScreenProblem after the STOP count has already been adjusted.
                    object result = resultQueue.Pop();
                    if (result is string)
                    {
                        if (((string)result).Equals("STOP"))
                        {
                            nrStopMarkers--;
                        }
                    }
                    ScreenProblem(result);
                    return result;
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Blocks until an object is available in this Worker thread.
        /// </summary>
        /// <returns> scheduled object</returns>
        internal virtual object ScheduledData
        {
            get
            {
                // Blocks until a request arrives; a queued exception is rethrown here, which makes
                // RunLoop end.
                object scheduledData = requestQueue.Pop();
                ScreenProblem(scheduledData);
                return scheduledData;
            }
        }

        public virtual void Suspend()
        {
            requestQueue.Suspend();
        }

        public virtual void Cancel()
        {
            // The flag is set before the queue is cancelled so the push loop sees it right after
            // its blocking Pop returns and can emit a CANCEL marker.
            cancelFlag = true;
            requestQueue.Cancel();
        }

        public virtual void Resume()
        {
            requestQueue.Resume();
        }

        public virtual void StopScheduling(int status)
        {
            // On a failed stop, the last object handed to Push is recorded as the failing one,
            // even if the failure arose after it had been stored.
            if (status == StopStatusFailed)
            {
                failedDataObject = lastPushedDataObject;
            }
            // in case of failure somewhere in the chain, it is better to stop both queues
            // to avoid blocking for ever, when other side of queues still has not failed
            // somewhere an expection (like Cerebrum.InProtectedException) keeps in the queue
            requestQueue.Stop();
            resultQueue.Stop();
        }

        /// <summary>
        /// This method returns not-yet-pushed DataObjects that are still held in the
        /// internal queue, either (partially or completely) unprocessed.
        /// The method can be used in those cases where a non-recoverable error occurs
        /// in the pipe through which the DataObjects are transported. In this case
        /// it is possible to preserve the (partially written set of) DataObjects with
        /// a call to this method. The caller (i.e. the TransferLevel component in charge
        /// of the query/fetch of images) can (or rather: should) call this method to store
        /// these preserved DataObjects into a file format outside of the system. For this purpose,
        /// the TransferLevel should have an implementation of a DataSink ready.
        /// 
        /// </summary>
        public virtual ArrayList NotPushedDataObjects
        {
            get
            {
                ArrayList result = null;
                // Only PushableDataObject entries are returned; markers and queued exceptions in
                // the snapshot are dropped. Returns null, not an empty list, when nothing is
                // queued.
                ArrayList snapShot = requestQueue.QueueSnapshot;
                if (snapShot != null && snapShot.Count > 0)
                {
                    result = new ArrayList();
                    for (int i = 0; i < snapShot.Count; i++)
                    {
                        if (snapShot[i] is PushableDataObject)
                        {
                            result.Add(((PushableDataObject)snapShot[i]).dataObject);
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Schedules a given dataObject as a result from the pushScheduler thread.
        /// 
        /// </summary>
        /// <param name="dataObject">The dataObject for which the pushing was completed</param>
        /// <param name="parentSeqNum">parentSeqNumber from the 'pushed' dataObject</param>
        private void ScheduleResult(IDataObject dataObject, int parentSeqNum)
        {
            // Audit attributes are taken only when auditing is enabled globally, enabled for this
            // scheduler and a generator was supplied.
            if (AuditTrailUtil.IsAuditEnabled && auditTrailOn && auditRecordGenerator != null)
            {
                auditRecordGenerator.ExtractAttributesFromObject(dataObject, parentSeqNum);
            }
            resultQueue.Push(dataObject);
        }

        /// <summary>
        /// Add Exceptions to the resultQueue
        /// </summary>
        /// <param name="problem"></param>
        public void ScheduleResultProblem(Exception problem)
        {
            resultQueue.Push(problem);
        }

        /// <summary>
        /// Add an applicationExceptions to the resultQueue
        /// </summary>
        /// <param name="problem"></param>
        public void ScheduleResultProblem(ApplicationException problem)
        {
            resultQueue.Push(problem);
        }

        /// <summary>
        /// Schedules marker as a result from the pushScheduler thread.
        /// 
        /// </summary>
        /// <param name="marker">A string conatining the marker</param>
        internal virtual void ScheduleResultMarker(string marker)
        {
            resultQueue.Push(marker);
        }

        /// <summary>
        /// Adds an additional roids to the roidsArray.
        /// Used when external AE-Title is calling for an Image by using AE-Title as ROID.
        /// e.g SeriesROID#1 SeriesROID#2 ....
        /// </summary>
        /// <param name="additionalROIDs">roid array tyat should be added</param>
        public virtual void AddAdditionalROIDs(string[] additionalROIDs)
        {
            int roidCount = additionalROIDs.Length;
            for (int i = 0; i < roidCount; i++)
            {
                selectedROIDs.Add(additionalROIDs[i]);
            }
        }

        /// <summary>
        /// Returns current number of stop markers
        /// </summary>
        public virtual int NumberOfStopMarkers
        {
            get
            {
                return nrStopMarkers;
            }
        }


        /// <summary>
        /// DataObject wrapped up for scheduling to the PushScheduler.
        /// 
        /// </summary>
        private class PushableDataObject
        {
            /// <summary>
            /// Name says all
            /// </summary>
            protected internal IDataObject dataObject;
            /// <summary>
            /// Name says all
            /// </summary>
            protected internal int parentSeqNr;

            /// <summary>
            /// Indicates the transfer control that should be used while Pushing object
            /// </summary>
            protected internal int transferControl;

			protected internal PushableDataObject(IDataObject theDataObject, int theParentSeqNr, int theTransferControl)
			{
				dataObject = theDataObject;
				parentSeqNr = theParentSeqNr;
				transferControl = theTransferControl;
			}
        }

        /// <summary>
        /// Thread that is responsible for reading from the providerQueue and writing to
        /// the machine.
        /// </summary>
        private class PushThread
        {
            private Thread pushThread;
            private PushScheduler pushScheduler;

            internal string seriesType = null;

            //introducing the flag to have different timeout for each tansaction by default waiting will be enabled
            private bool waitBeforePush = Wall.GetBoolean(Wall.RootGetWall("WaitBeforePush"), "requiredToWaitBeforePush", false);
            /// <summary>
            /// Name says it all
            /// </summary>
            private PushThread()
            {
            }

            /// <summary>
            /// Name says it all
            /// </summary>
            /// <param name="ps">Name says it all</param>
            /// <param name="name">Name says it all</param>
            internal PushThread(PushScheduler ps, string name)
            {
                pushScheduler = ps;
				// Create thread
                pushThread = ThreadUtil.CreateThread(new ThreadStart(Run));
                pushThread.Name = name;
            }

            public void Start()
            {
                pushThread.Start();
            }



            /// <summary>
            /// Runs until Poison Event IDataObject occured.
            /// </summary>
            public virtual void Run()
            {
                try
                {

                    try
                    {
                        RunLoop();
                    }
                    catch (QueueStoppedException stopped)
                    {
                        // somewhere auqueue is stopped (probably due to some Exception that occured)
                        // but we do not care now; we just discard the Exception (that isn't one anyway)
                        if (LogEvent.performer.IsOn)
                        {
                            Log.LogInfoAlways(LogEvent.imageTransfer, "Recevied QueueStopped Exception - Ignoring.", stopped);
                        }
                    }
                    catch (Exception t)
                    {
                        // The cast assumes the request queue is a BoundedObjectQueue; any other
                        // queue type turns this catch into an InvalidCastException that escapes
                        // Run, although the finally block still stops the result queue.
                        bool isQueueStopped = ((BoundedObjectQueue)pushScheduler.requestQueue).Stopped;
                        // Whenever a exception (RuntimeException or Error) occurs,
                        // by default this will be forwarded to the result queue so that this exception will
                        // be resolved in the method returning to the ComponentControl
                        Log.LogNonRecoverableError(LogEvent.imageTransfer, "Exception '[" + t.GetType().Name + "]' " + (isQueueStopped ? "." : "is forwarded. ") + " Terminating this thread.", t);
                        // If the request queue was stopped, the stop was triggered elsewhere and
                        // its cause was already reported there, so the exception is only logged
                        // and not pushed as a second result.
                        if (!isQueueStopped)
                        {
                            pushScheduler.ScheduleResultProblem(t);
                        }
                        // otherwise ignore it, because the queue has been stopped by e.g. a stop-control-event.
                        // any (unexpected) exception should already have been processed at the stop-control-event 
                        // position.
                    }

                }
                finally
                {
                    // whatever happens; we must always close the resultQueue to prevent the situtation
                    // that somebody is waiting on the result queue to get a result object but no data is forthcoming, because
                    // this pushThread has already stopped
                    pushScheduler.resultQueue.Stop();
                }
            }

            private void RunLoop()
            {
                bool active = true;
                while (active)
                {
                    object obj = null;
                    try
                    {
                        obj = pushScheduler.ScheduledData;
                    }
                    catch (Exception t)
                    {
                        // Any failure to read a request, including a rethrown queued exception,
                        // ends the loop, and the problem is forwarded to the result queue.
                        active = false;
                        if (LogEvent.imageTransferPush.isOn)
                        {
                            Log.LogInfo(LogEvent.imageTransfer, "End of pushScheduler: " + t.GetType().FullName, t);
                        }
                        pushScheduler.ScheduleResultProblem(t);
                    }
                    if (obj != null)
                    {
                        if (obj is System.String)
                        {
                            if (LogEvent.imageTransfer.isOn)
                            {
                                Log.LogInfo(LogEvent.imageTransfer, "Found scheduled marker \"" + obj + "\".");
                            }
                            // The buffer is flushed before the STOP marker is passed on, so a
                            // reader who sees STOP knows the preceding objects have been written
                            // or closed.
                            if (string.Compare("STOP", (string)obj, true) == 0)
                            {
                                // buffer of pushObject must be cleared before new operation begins
                                ClearPushBuffer();
                            }
                            pushScheduler.ScheduleResultMarker((string)obj);

                        }
                        else
                        {
                            // obj can only be a PushableDataObject here
                            Push((PushableDataObject)obj);
                            // A result is queued only when Push returns normally, which includes
                            // skipped and already-present objects; a thrown exception skips this
                            // line and ends the loop through Run.
                            IDataObject dataObject = ((PushableDataObject)obj).dataObject;
                            pushScheduler.ScheduleResult(dataObject,
                                ((PushableDataObject)obj).parentSeqNr);
                        }
                    }
                    // The cancel flag is never reset here, so after a cancel every later pass
                    // through the loop flushes the buffer again and emits another CANCEL marker.
                    if (pushScheduler.cancelFlag)
                    {
                        // in case push is called with 'transaction_level_cancel' flag,
                        // we must first call push on the repository with a null argument to
                        // indicate we are done now for now.
                        ClearPushBuffer();
                        // pass on the cancel message - this object must be relevant for the interactive
                        // case only
                        pushScheduler.ScheduleResultMarker("CANCEL");
                    }
                }

            }

            private void ClearPushBuffer()
            {
                try
                {
                    // Interactive transfers write with sequence number -1 to flush the buffer and
                    // keep the connection usable; other transfers close the connection instead.
                    if (pushScheduler.interactive)
                    {
                        // write -1 in order to clear the Buffer
                        pushScheduler.sinkConnection.PushObject(null, -1, TransferControlWrite);
                    }
                    else
                    {
                        // In a non-interactive transfer where objects were skipped, this throws
                        // before the close call, so the connection is not closed and the caller
                        // gets a general failure.
                        if(pushScheduler.objectSkipped)
                            throw new FailException("Few invalid objects are not exported during transfer", null, FailCodeGeneral);
                        // call close on the repository-connection to clear any more success flags
                        pushScheduler.sinkConnection.PushObject(null, -1, TransferControlClose);
                    }
                }
                catch (OutAlreadyPresentException present)
                {
                    if (LogEvent.imageTransferPush.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransferPush, "Sent multi frame image already present.", present);
                    }
                }
                catch (NotPresentException a)
                {
                    throw new FailException("NotPresentException", a, FailCodeGeneral);
                }
                catch (NotEnoughResourcesException nere)
                {
                    throw new FailException("NotEnoughResourcesException: ", nere, FailCodeNoResources);
                }
                catch (InConstraintException ice)
                {
                    throw new FailException("InConstraintException: ", ice, FailCodeInConstraint);
                }
                catch (InProtectedException ipe)
                {
                    throw new FailException("InProtectedException: ", ipe, FailCodeDuplicateSop);
                }
            }

            private void Push(PushableDataObject pushable)
            {
                IDataObject dataObject = pushable.dataObject;

                // Recorded before the null check, so a null request still replaces the object
                // later reported by StopScheduling as failed.
                pushScheduler.lastPushedDataObject = dataObject;


                // A null data object is accepted as a no-op: it is not pushed, but its result is
                // still queued by RunLoop.
                if (dataObject == null)
                {
                    return;
                }

                // if the target connection is an PIIM DataSink
                if (pushScheduler.sinkConnection is IConverterController)
                {
                    DetermineSF2MFBehavior(dataObject);
                }


                // The PIIM original ROID tag is removed from leaf objects in place, so the
                // caller's object changes as well.
                if (PIIMUtils.IsLeaf(dataObject))
                {
                    // always remove the PIIM tag in case of leafs (for the Databank this is not necessary,
                    // but for export this is important)
                    if (dataObject.HasAttribute(PiimOriginalRoidTag))
                        ((IDataObjectWriteAccess)dataObject).RemoveTag(PiimOriginalRoidTag);
                }

                try
                {
                    // now push the object if needed / allowed
                    if (pushScheduler.transferProgressTracker != null)
                    {
                        pushScheduler.transferProgressTracker.PushStart(dataObject);
                    }

                    // When StorageScp is logging all the information due to excessive logging the scp is not able to store images faster
                    // Now we are introducing the wait of specific amount of time in the absence of PIIM
                    if (waitBeforePush)
                    {
                        // When enabled, every push waits up to 5 seconds before sending; nothing
                        // pulses the monitor in this class, so the full timeout is normally used.
                        try
                        {
                            lock (pushScheduler)
                            {
                                System.Threading.Monitor.Wait(pushScheduler, TimeSpan.FromMilliseconds(5000));
                            }
                        }
                        catch (Exception)
                        {
                            //Do Nothing
                        }

                    }

                    pushScheduler.sinkConnection.PushObject(dataObject, pushable.parentSeqNr, pushable.transferControl);
                    if (pushScheduler.transferProgressTracker != null)
                    {
                        pushScheduler.transferProgressTracker.PushDone(dataObject);
                    }

                    if (LogEvent.imageTransferPush.isOn)
                    {
                        if (dataObject is IPersistentDataObject)
                        {
                            Log.LogInfo(LogEvent.imageTransferPush, "Written roid: " + ((IPersistentDataObject)(pushable.dataObject)).ROID);
                        }
                        else
                        {
                            Log.LogInfo(LogEvent.imageTransferPush, "Written object Type (roid not available): " + pushable.dataObject.Type);
                        }
                    }
                }
                catch (OutAlreadyPresentException)
                {
                    // An already-present object is counted as fully transferred so the progress
                    // tracker stays balanced.
                    if (pushScheduler.transferProgressTracker != null)
                    {
                        // just tell the tracker the progress is done, to get proper logging 
                        pushScheduler.transferProgressTracker.ReportProgress(1.0f);
                        pushScheduler.transferProgressTracker.PushDone(dataObject);
                    }
                    if (LogEvent.imageTransferPush.isOn)
                    {
                        if (dataObject is IPersistentDataObject)
                        {
                            Log.LogInfo(LogEvent.imageTransferPush, "Already present roid: " + ((IPersistentDataObject)(pushable.dataObject)).ROID);
                        }
                        else
                        {
                            Log.LogInfo(LogEvent.imageTransferPush, "Already present object type (roid not available): " + pushable.dataObject.Type);
                        }
                    }
                }
                catch (NotPresentException b)
                {
                    // A not-present failure is skipped whenever skipping is on, in both export and
                    // non-export transfers.
                    pushScheduler.failedDataObject = dataObject; // store the dataObject where the failure arises
                    if (!pushScheduler.skipObjectsOnFailure)
                    {
                        throw new FailException("NotPresentException: ", b, FailCodeGeneral);
                    }
                    else
                    {
                        // encode failure
                        pushScheduler.objectSkipped = true;
                        // store the skipped instance UIDs
                        if (dataObject.HasAttribute(SopInstanceUidTag))
                        {
                            if (pushScheduler.skippedInstanceUIDs == null)
                            {
                                pushScheduler.skippedInstanceUIDs = new List<string>();
                            }
                            pushScheduler.skippedInstanceUIDs.Add(DAIUtil.GetStringValue(dataObject, SopInstanceUidTag));
                        }
                    }
                }
                catch (NotEnoughResourcesException nere)
                {
                    pushScheduler.failedDataObject = dataObject;
                    throw new FailException("NotEnoughResourcesException: ", nere, FailCodeNoResources);
                }
                catch (InConstraintException ice)
                {
                    pushScheduler.failedDataObject = dataObject;
                    throw new FailException("InConstraintException: ", ice, FailCodeUnableToProcess);
                }
                catch (InProtectedException ipe)
                {
                    pushScheduler.failedDataObject = dataObject;
                    throw new FailException("InProtectedException: ", ipe, FailCodeDuplicateSop);
                }
                catch (Exception t)
                {
                    pushScheduler.failedDataObject = dataObject; // store the dataObject where the failure arises  
                    // Other failures are skipped only for exports with skipping on and only when
                    // IgnoreException allows it; all other cases rethrow and end the push thread.
                    if (pushScheduler.skipObjectsOnFailure
                            && pushScheduler.isExport
                            && IgnoreException(t))
                    {
                        // encode failure
                        pushScheduler.objectSkipped = true;
                        // store the skipped instance UIDs
                        if (dataObject.HasAttribute(SopInstanceUidTag))
                        {
                            if (pushScheduler.skippedInstanceUIDs == null)
                            {
                                pushScheduler.skippedInstanceUIDs = new List<string>();
                            }
                            pushScheduler.skippedInstanceUIDs.Add(DAIUtil.GetStringValue(dataObject, SopInstanceUidTag));
                        }
                    }
                    else
                    {
                        throw; // rethrow exception (because result is discarded in this case)
                    }
                }
            }

            private bool IgnoreException(Exception e)
            {
                // IO, resource, constraint and protection failures are never skipped; the check
                // looks at the exception and one level of its inner exception only.
                if ((e != null) &&
                    ((e is System.IO.IOException) || (e is NotEnoughResourcesException)
                     || (e is InConstraintException) || (e is InProtectedException)))
                {
                    return false;
                }
                else if (e.InnerException != null)
                {
                    e = e.InnerException;
                    if ((e is System.IO.IOException) || (e is NotEnoughResourcesException)
                        || (e is InConstraintException) || (e is InProtectedException))
                    {
                        return false;
                    }
                }
                return true;
            }

            private void DetermineSF2MFBehavior(IDataObject dataObject)
            {
                if (dataObject.IsKindOfType("Series"))
                {
                    IDataObject[] sfs = DAIUtil.GetDataObjectArrayValue(dataObject,
                        ImagesTag);
                    if (sfs != null)
                    {
                        // Only the first entry of the Series' image array is read for the count;
                        // an empty array throws here.
                        pushScheduler.nrSFImages = DAIUtil.GetUInt32Value(sfs[0],
                            NrOfImagesTag);
                    }
                    else
                    {
                        pushScheduler.nrSFImages = 0;
                    }
                    // is a Series object
                }
                else if (dataObject.IsKindOfType("SFImage"))
                {
                    // the object in the stream is an SFImage
                    bool check = false;
                    // always MF in case of PERRIE
                    if (!(dataObject is IPersistentDataObject))
                    {
                        check = true;
                    }
                    else
                    {
                        bool excluded = false;
                        string roid = ((IPersistentDataObject)dataObject).ROID;
                        for (int i = 0; i < pushScheduler.selectedROIDs.Count; i++)
                        {
                            if (string.Compare(roid, pushScheduler.selectedROIDs[i].ToString(), true) == 0)
                            {
                                excluded = true;
                                check = false;
                                break;
                            }
                        }
                        // image is also checked, if it is not explicitly excluded and only in case
                        // it hasn't been processed as an MF image yet
                        if (!excluded)
                        {
                            // A nonzero count from the latest Series selects conversion; otherwise
                            // conversion is selected only if the image has no parent ROID or a
                            // parent ROID, with any "@@" suffix removed, matches a selected ROID.
                            check = (pushScheduler.nrSFImages != 0);
                            if (!check)
                            {
                                string pRoid = ((IPersistentDataObject)dataObject).ParentROID;
                                if (pRoid == null)
                                {
                                    check = true;
                                }
                                // otherwise see if some parent of the object is in the list
                                // of roids not to be processed in optimum format
                                IDataObject parent = dataObject;
                                while (pRoid != null)
                                {
                                    for (int i = 0; i < pushScheduler.selectedROIDs.Count; i++)
                                    {
                                        // Text from "@@" onward is dropped before comparing, so
                                        // "A@@B" is compared as "A".
                                        int index = pRoid.IndexOf("@@");
                                        if (index != -1)
                                        {
                                            // this is added to trim the AETitle added to the roid
                                            pRoid = pRoid.Substring(0, index);
                                        }
                                        if (string.Compare(pRoid, pushScheduler.selectedROIDs[i].ToString(), true) == 0)
                                        {
                                            check = true;
                                            break;
                                        }
                                    }
                                    if (check)
                                    {
                                        break;
                                    }
                                    // The walk goes up the hierarchy until a match or a null
                                    // parent ROID; every parent on the way must be hierarchical
                                    // and persistent, or the cast throws.
                                    parent = ((IHierarchicalDataObject)parent).Parent;
                                    pRoid = ((IPersistentDataObject)parent).ParentROID;
                                }
                            }
                        }
                    }
                    ((IConverterController)(pushScheduler.sinkConnection)).ConversionRequired(check);
                }
                else if (dataObject.IsKindOfType("XRayMFImage"))
                {
                    // we're no longer interested in the MF conversion !
                    string roid = ((IPersistentDataObject)dataObject).ROID;
                    // A multi-frame image whose own ROID is selected switches conversion off for
                    // the objects that follow; a non-persistent multi-frame image throws on the
                    // cast.
                    for (int i = 0; i < pushScheduler.selectedROIDs.Count; i++)
                    {
                        if (string.Compare(roid, pushScheduler.selectedROIDs[i].ToString(), true) == 0)
                        {
                            ((IConverterController)(pushScheduler.sinkConnection)).ConversionRequired(false);
                            break;
                        }
                    }
                }
            }

            protected internal virtual bool IsMFConversionRequired(IDataObject dataObject)
            {
                if (dataObject == null)
                {
                    return false;
                }
                if (dataObject.IsKindOfType("Series")
                        || dataObject.IsKindOfType("Examination")
                        || dataObject.IsKindOfType("Study")
                        || dataObject.IsKindOfType("Patient")
                        || dataObject.IsKindOfType("EMRImage"))
                {

                    return true;
                }
                return false;
            }
        }
    }
}
