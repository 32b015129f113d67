#region Using Directives

using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    /// <summary>
    /// A SCP performer delegate that pulls the received objects from the source connection and pushes them
    /// to the sink connection. When the DICOM copy option is set, the received stream is written transparently
    /// to the target instead.
    /// </summary>
    public class SCPRetrieveDelegate
    {
        /// <summary>The command, containing all the request parameters.</summary>
        private IDaemonCmd extendedCmd;

        /// <summary>The Source connection</summary>
        private IDataSourceConnection sourceConnection;

        /// <summary> The Receiver connection </summary>  
        private IDataSinkConnection sinkConnection;

        private bool isDicomCopy;

        private int[] progressAttributes;

        private IDataObject progressObject;

        private IDataRepositoryConnection nativeSourceConnection;

        private IDataRepositoryConnection targetConnection;

        private IDICOM2PIIMProcessor processor;

        private AuditTrailRecordGenerator auditRecordGenerator;

        private IAuditTrail auditTrailComponent;

        private bool logAuditRecords;

        private bool isRNodeSet;

        /// <summary>
        /// Stop receiving an import operation when an invalid/corrupt instance is found (Default behavior)
        /// </summary>
        bool stopAtInvalidObjects = true;

        ArrayList connectionPlugins;

        /// <summary>
        /// Prepares the environment in order to transfer an object.
        /// </summary>
        /// <param name="newSourceConnection">Connection to the SCU (the source)</param>
        /// <param name="newSourceConfigData"> Config Parameters from the sourceSide (the PIIM dictionary can be browsed from this dataObject)</param>
        /// <param name="newSinkConnection">Connection to the data sink repository</param>
        /// <param name="newSinkConfigData">Configuration parameters for the sink repository</param>
        /// <param name="newSinkDictionary"></param>
        public SCPRetrieveDelegate(IDaemonCmd newExtendedCmd,
             IDataSourceConnection newSourceConnection, 
                IDataObject newSourceConfigData, 
                    IDataSinkConnection newSinkConnection, 
                        IDataObject newSinkConfigData, 
                            IDataDictionary newSinkDictionary,
                                IDataRepositoryConnection pluginConnection,
                                    bool dicomCopy,
                                        int[] theProgressAttributes)
        {
            extendedCmd = newExtendedCmd;
            sourceConnection = newSourceConnection;
            sinkConnection = newSinkConnection;
            isDicomCopy = dicomCopy;

            progressAttributes = theProgressAttributes;

            if (isDicomCopy)
            {
                if (LogEvent.SCPPerformer.isOn)
                {
                    Log.LogInfo(LogEvent.SCPPerformer, "Performing Transparent DICOM Import");
                }

                // Copy mode needs a native stream on the source. Without one,
                // nativeSourceConnection stays null and PerformDicomCopy returns 0xC000.
                if (sourceConnection is IGetNativeRepositoryConnection)
                {
                    nativeSourceConnection = ((IGetNativeRepositoryConnection)sourceConnection).NativeRepositoryConnection;
                }
                else
                {
                    Log.LogNonRecoverableError(LogEvent.performer, LogFormat.ClassName(this) + " Cannot perform the DICOMCopy as the Source do not support IGetNativeRepositoryConnection");
                }

                // The target must accept a raw stream, either directly or through the repository
                // connection behind a push extension.
                if (sinkConnection is IDICOMStreamOutput)
                {
                    targetConnection = (IDataRepositoryConnection)sinkConnection;
                }
                else if (sinkConnection is IPushExtension)
                {
                    IDataRepositoryConnection rc = ((IPushExtension)sinkConnection).RepositoryConnection;

                    if (rc is IDICOMStreamOutput)
                    {
                        targetConnection = rc;
                    }
                    else
                    {
                        Log.LogNonRecoverableError(LogEvent.performer, LogFormat.ClassName(this) + " Cannot perform the DICOMCopy as the Target do not support IDICOMStreamOutput");
                    }
                }
                else
                {
                    Log.LogNonRecoverableError(LogEvent.performer, LogFormat.ClassName(this) + " Cannot perform the DICOMCopy as the Target do not support IDICOMStreamOutput");
                }
            }
            else
            {
                IDataObject inParamsData = null;
                if (sinkConnection is IInParamsConfiguration)
                {
                    inParamsData = ((IInParamsConfiguration)sinkConnection).InParamsData;
                }
                // Create an instance of the Dicom2PIIM processor
                ITransferSettings transferSettings = new TransferSettings(newSourceConfigData,
                                                                                newSinkConfigData,
                                                                                sourceConnection,
                                                                                sinkConnection,
                                                                                inParamsData);



                // This setting is only read in conversion mode. In copy mode the default of
                // stopping stays in effect but is not used.
                stopAtInvalidObjects = GetStopAtInvalidObjects(transferSettings);

                // The processor is only created in conversion mode, so Perform and Flush only use
                // it when copy mode is off.
                processor = (IDICOM2PIIMProcessor)Broker.GetBroker("DEFAULT").CreateInstance("IDICOM2PIIMProcessor");
                processor.Init(sourceConnection, transferSettings);
                if (processor is ISetUsageContext)
                {
                    ((ISetUsageContext)processor).SetACPImportContext(newSinkDictionary, newSinkConfigData);
                }
            }

            // Auditing flag
            logAuditRecords = AuditTrailUtil.IsAuditEnabled;
            if (logAuditRecords)
            {
                bool isArchive = AuditTrailUtil.LocalNodeIsArchive;
                // An archive node audits instance storage, while any other node audits instance
                // use. Both record a Create action.
                if (isArchive)
                {
                    auditRecordGenerator = new AuditTrailRecordGenerator("InstancesStoredObject");
                }
                else
                {
                    auditRecordGenerator = new AuditTrailRecordGenerator("DicomInstancesUsedObject");
                }
                auditRecordGenerator.ObjectAction = "Create";
                auditRecordGenerator.LocalHostName = AuditTrailUtil.LocalNodeHostName;
                auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();
            }
            
            // create plugin delegates using plugin connection
            string providerName = DAIUtil.GetStringValue(newSinkConfigData, 0x30011059u);       
            IDataRepository connectionPluginfactory = null;
            // An empty provider name skips the factory, and the plugins are initialised with a
            // null factory.
            if (!string.IsNullOrEmpty(providerName))
            {
                connectionPluginfactory = Factory.CreateIDataRepository(providerName);
            }

            connectionPlugins = PluginUtil.InitConnectionPlugin(newSinkConfigData,
                                                                        providerName,
                                                                        connectionPluginfactory,
                                                                        pluginConnection,
                                                                        "Import");
        }


        public virtual IDataObject ProgressObject
        {
            get
            {
                return progressObject;
            }
        }


        /// <summary>
        /// Copy the attributes defined from a source object to a target object.
        /// </summary>
        /// <param name="source"> The "copy from" object.</param>
        ///  <param name="target">The "paste to" object.</param>
        ///   <param name="tags">The attributes to be copied.</param>
        private void CopyTagsFromObject(IDataObjectReadAccess source, IDataObjectWriteAccess target, int[] tags)
        {
            // A null tag list copies nothing. Tags that are missing on the source are skipped
            // rather than written empty.
            if (tags == null)
            {
                return;
            }

            for (int tag = 0; tag < tags.Length; tag++)
            {
                if (((IDataObject)source).HasAttribute((uint)tags[tag]))
                {
                    DataItemsFactoryUtil.CopyAttribute(source, target, (uint)tags[tag]);
                }
            }
        }


        /// <summary>
        /// Actually perform the action that the delegate is meant to perform
        /// </summary>
        public virtual void Perform()
        {
            // call special method if copy DICOM option is set
            if (isDicomCopy)
            {
                extendedCmd.Response = PerformDicomCopy();
                return;
            }

            // If SinkPlugin is still null when trying to perform the action
            // there is nothing we can do
            if (sinkConnection == null)
            {
                // The processor is never used when no sink is present. The response is simply set
                // to a failure status.
                extendedCmd.Response = (ushort)0xC000;
                return;
            }

            int pullStatus = 0;
            int pullTag = 0;

            bool isLastObject = false;
            bool imageCanBeSent = false;
            ushort dicomError = (ushort)0;
            bool SCUerrorDetected = false;

            bool breakfromLoop = true;
            bool doFlush = false;

            IDataObject parentToBeClosed = null;

            // Image Without Pixel Data (IWPD)
            bool isIWPDSeries = false;

            // These 3 variables are used to perform the lazy bulk closing
            int framesExpectedToBuffer = 0;
            int bufferedFrames = 0;
            ArrayList framesArray = null;

            // These 5 variables are used to perform MIP enhanced spectro voxels bulk closing
            int voxelsExpectedToBuffer = 0;
            int bufferedVoxels = 0;
            ArrayList voxelsArray = null;

            int pushedAllVolumeTransfers = 0;
            int nrOfVolumeTransfersToAllocate = 0;

            // *** Transfer loop ***
            do
            {

                IDataObject imageObject = null;
                // Exception associated with the object *currently* being processed
                Exception currentVerificationException = null;
                Exception currentAbsorvedException = null;

                imageCanBeSent = false;
                try
                {
                    // Should return null when & only when the so-called EOF has been read
                    imageObject = processor.PullObject(ref pullTag, ref pullStatus, ref isLastObject);
                    if (logAuditRecords)
                    {
                        auditRecordGenerator.ExtractAttributesFromObject(imageObject, pullTag);
                    }
                    imageCanBeSent = true;
                }
                catch (VerificationException ex)
                {
                    currentVerificationException = ex;
                }
                catch (AbsorbedException ae)
                {
                    currentAbsorvedException = ae;
                }
                catch (Public.Exceptions.FailException ex)
                {
                    // Only error code 2 is reported as an SCU error with its own status. Other
                    // failures only raise a status once the transfer is known to have ended.
                    if (ex.ErrorCode == 2)
                    {
                        Log.LogNonRecoverableError(LogEvent.SCPPerformer, "Error while retrieving the object", ex);
                        dicomError = (ushort)0x0117;
                        SCUerrorDetected = true;
                    }
                    else if (SCUerrorDetected || isLastObject)
                    {
                        dicomError = (ushort)0xC000;
                    }
                }
                catch (Exception)
                {
                    if (SCUerrorDetected || isLastObject)
                    {
                        dicomError = (ushort)0xC000;
                    }
                }
                finally
                {
                    // If the current object (source) is invalid, remove every dirty objects & rethrow
                    if (currentVerificationException != null || currentAbsorvedException != null)
                    {
                        if (stopAtInvalidObjects)
                        {
                            // Check if end of transfer has been received and none of the previous retrievals resulted in an error response
                            if (!SCUerrorDetected)
                            {
                                // The error response is only set when the invalid object was also
                                // the last one, or when an earlier pull already failed.
                                SCUerrorDetected = isLastObject;
                            }
                            // Set the error flag when a corrupt instance was found during a transfer operation was not successful, even if more components of same was present
                            if (SCUerrorDetected)
                            {
                                extendedCmd.Response = (ushort)0xC000;
                            }

                            if (currentVerificationException != null)
                            {
                                // The invalid object ends the whole operation. The response code
                                // has already been set above, so the caller sees it even though
                                // this throws.
                                throw new Public.Exceptions.FailException(currentVerificationException.Message, currentVerificationException);
                            }
                            else
                            {
                                throw new Public.Exceptions.FailException(currentAbsorvedException.Message, currentAbsorvedException);
                            }
                        }
                        else
                        {
                            if (LogEvent.skipObject.isOn)
                            {
                                Log.LogInfo(LogEvent.skipObject, "Skipping invalid object");
                            }
                            // Reset the state of the status errors
                            dicomError = (ushort)0;
                            // Reset the imageObject
                            imageObject = null;
                            // Reset frame begin
                            pullTag = -1;
                            // These values restart the frame state after the skipped object. The
                            // same status value is what ends the loop in the status check further
                            // down.
                            pullStatus = 2;
                            breakfromLoop = false;
                            // To make sure that the receiver doesn't assume a complete transfer
                            doFlush = true;
                        }
                    }
                }

                try
                {
                    // Check if transfer ended.
                    if (!SCUerrorDetected)
                        SCUerrorDetected = isLastObject;

                    // send data object

                    // Image Without Pixel Data (IWPD)
                    // Tell the repository to not convert the result if its a
                    // ImageWithoutPixelData instance

                    if (imageObject != null && imageObject.IsKindOfType("Series"))
                    {
                        // Check for IWPD objects
                        IDataObject iwpdRequest = DAIUtil.GetDataObjectValue(imageObject, 0x1001100Fu);
                        if (iwpdRequest != null)
                        {
                            // This is alaways present no matter that
                            // the request is By Image SOPInstance
                            // or By Image SOPInstance Chunk
                            // or By Dimension Index SOPInstance.

                            // The XML is not present in any request.
                            // What comes serialized is the lines of all XMLs.
                            nrOfVolumeTransfersToAllocate = (int)DAIUtil.GetUInt32Value(iwpdRequest, 0x10011010u);

                            // A positive volume count marks the series as
                            // image-without-pixel-data. The sink is then told that the objects
                            // need no conversion.
                            isIWPDSeries = nrOfVolumeTransfersToAllocate > 0;
                        }

                        if (sinkConnection is IConverterController)
                            ((IConverterController)sinkConnection).ConversionRequired(!isIWPDSeries);
                    }

                    // if it is a IWPD, in the piim metaheader
                    // the tag to elliminate is the tag above
                    else if (PIIMUtils.IsLeaf(imageObject) && imageObject.HasAttribute(0x2001107Cu))
                    {
                        ((IDataObjectWriteAccess)imageObject).RemoveTag(0x2001107Cu);
                    }

                    /*
                     * Does this DataObject belongs to a multiframe image? If yes we have to:
                     *  (1) Get the number of frames of this series
                     *  (2) Allocate a Vector with a capacity of the number 
                     *      of frames ot tha image
                     */
                    // if it is enhanced spectroscopy then get allocated voxels information   
                    if (imageObject != null && (MultiFrameUtils.IsMultiFrameImage(imageObject) || MultiFrameUtils.IsEnhancedSpectroscopy(imageObject)))
                    {
                        // Transfer syntax is irrelevant here
                        framesExpectedToBuffer = MultiFrameUtils.GetNrOfFrames(imageObject, true);
                        // Reset & preallocate the container
                        framesArray = new ArrayList(framesExpectedToBuffer);
                        // if it is enhanced spectroscopy include voxels in the calculation
                        if (MultiFrameUtils.IsEnhancedSpectroscopy(imageObject))
                        {
                            // Get nr of allocated voxels
                            voxelsExpectedToBuffer = MultiFrameUtils.GetNrOfVoxels(imageObject);
                            voxelsArray = new ArrayList(voxelsExpectedToBuffer);
                        }
                    }

                    /*
                     * Does this DataObject belongs to a volume set image? If yes we have to:
                     *  (1) Get the number of volumes of this series
                     *  (2) Allocate a Vector with a capacity of the number 
                     *      of volumes of the image
                     */
                    else if (imageObject != null && imageObject.IsKindOfType("VolumeSet"))
                    {
                        // Transfer syntax is irrelevant here
                        framesExpectedToBuffer = DAIUtil.GetInt32Value(imageObject, 0x200170ABu);
                        // Reset & preallocate the container
                        framesArray = new ArrayList(framesExpectedToBuffer);
                    }


                    // Progress attributes are copied only from parent-level objects. Frames,
                    // voxels and volume definitions would otherwise overwrite them on every pull.
                    if (progressAttributes != null && imageObject != null &&
                        !imageObject.IsKindOfType("Frame") &&
                        !imageObject.IsKindOfType("SpectroscopyFrame") &&
                        !imageObject.IsKindOfType("Voxel") &&
                        !imageObject.IsKindOfType("VolumeDefinition"))
                    {
                        if (progressObject == null)
                        {
                            // The progress object is created lazily on the first qualifying object
                            // and then reused across later Perform calls.
                            progressObject = DataItemsFactoryUtil.CreateIDataObject(null);
                            progressObject.Init("DicomSCPPerformerOutParams");
                        }
                        CopyTagsFromObject((IDataObjectReadAccess)imageObject, (IDataObjectWriteAccess)progressObject, progressAttributes);
                    }



                    //Buffer objects & applied the same logic as above
                    if (framesExpectedToBuffer > 0)
                    {
                        //if it is enhanced spectroscopy and voxels expected add voxels to array
                        if (voxelsExpectedToBuffer > 0 && imageObject.IsKindOfType("Voxel"))
                        {
                            voxelsArray.Add(imageObject);
                            bufferedVoxels++;
                        }
                        //Add frames
                        if (imageObject.IsKindOfType("Frame") ||
                            imageObject.IsKindOfType("SpectroscopyFrame") ||
                            imageObject.IsKindOfType("VolumeDefinition"))
                        {
                            framesArray.Add(imageObject);
                            bufferedFrames++;
                        }
                        if (imageObject.IsKindOfType("Image") ||
                            imageObject.IsKindOfType("EnhancedSpectroscopy") ||
                            imageObject.IsKindOfType("VolumeSet"))
                        {
                            // A new parent image restarts the frame count, so frames are only
                            // counted against the parent that owns them.
                            bufferedFrames = 0;
                            parentToBeClosed = imageObject;
                        }

                        // Reset state
                        doFlush = voxelsArray == null && bufferedFrames == framesExpectedToBuffer ||
                            voxelsArray != null && bufferedFrames == framesExpectedToBuffer && bufferedVoxels == voxelsExpectedToBuffer;
                        // Clearing the counters and containers here means the next multi-frame
                        // parent starts from zero instead of inheriting a stale count.
                        if (doFlush)
                        {
                            bufferedFrames = 0;
                            framesExpectedToBuffer = 0;
                            bufferedVoxels = 0;
                            voxelsExpectedToBuffer = 0;
                            framesArray = null;
                            voxelsArray = null;
                        }
                    }
                    else if (isLastObject && PIIMUtils.IsLeaf(imageObject))
                    {
                        parentToBeClosed = imageObject;
                        doFlush = true;
                        //Check for multivolume transfer.
                        if (isIWPDSeries)
                        {
                            pushedAllVolumeTransfers++;
                            // if multivolume push until all the pixmap objects are pushed.
                            if (pushedAllVolumeTransfers == nrOfVolumeTransfersToAllocate) doFlush = true; else doFlush = false;
                        }
                    }
                    else if (imageCanBeSent && pullStatus == 2)
                    {
                        // The first pull that reports status 2 only clears the flag and goes on. A
                        // later status 2 ends the loop.
                        if (breakfromLoop)
                        {
                            breakfromLoop = false;
                        }
                        else
                        {
                            doFlush = true;
                        }
                    }

                    // An object is pushed only when the pull itself succeeded. Failed or skipped
                    // pulls reach this point with this flag false.
                    if (imageCanBeSent)
                    {
                        sinkConnection.PushObject(imageObject, pullTag, pullStatus);
                    }
                }
                catch (InConstraintException x)
                {
                    Log.LogNonRecoverableError(LogEvent.performer,
                        LogFormat.ClassName(this) + "Violates constraints imposed by the repository", x);
                    dicomError = (ushort)0xC000;
                }
                catch (OutAlreadyPresentException)  // an object has been detected as a duplicate
                {
                }
                catch (NotEnoughResourcesException x)
                {
                    Log.LogNonRecoverableError(LogEvent.performer,
                        LogFormat.ClassName(this) + "Not enough Resource", x);

                    dicomError = (ushort)0xA700;
                }
                catch (NotPresentException x)
                {
                    Log.LogNonRecoverableError(LogEvent.performer,
                        LogFormat.ClassName(this) + "Parent not present", x);
                    dicomError = (ushort)0xC000;
                }
                catch (InProtectedException x)
                {
                    Log.LogNonRecoverableError(LogEvent.performer,
                        LogFormat.ClassName(this) + "In Protection Exception", x);
                    dicomError = (ushort)0xC000;
                }
                catch (Public.Exceptions.FailException)   //  error exception
                {
                    // On a push failure, bulk data still open for the current parent is closed
                    // before the loop continues or stops.
                    CloseLazyBulk(parentToBeClosed, framesArray, false);
                    if (SCUerrorDetected)
                        dicomError = (ushort)0xC000;
                }
                catch (Exception)
                {
                    CloseLazyBulk(parentToBeClosed, framesArray, false);
                    if (SCUerrorDetected)
                        dicomError = (ushort)0xC000;
                }
            } while (!doFlush && dicomError == (ushort)0);

            // Get association information to be shared with metadata
            if (logAuditRecords && !isRNodeSet)
            {
                IDataObject rnodeConfigParameters = null;
                if (sourceConnection is IGetAcceptedAssociation)
                {
                    rnodeConfigParameters = ((IGetAcceptedAssociation)sourceConnection).AcceptedAssociation;
                }
                auditRecordGenerator.RNodeConfigParameters = rnodeConfigParameters;

                isRNodeSet = true;
            }

            // close files possibly still opened
            CloseLazyBulk(parentToBeClosed, framesArray, isIWPDSeries);

            // an error has been encountered when pulling an object
            if (SCUerrorDetected)
            {
                // The status is written only when the transfer has ended or the SCU reported an
                // error. Otherwise the response is left as it was.
                extendedCmd.Response = dicomError;
            }
        }

        /// <summary>
        /// Flush completion up to the repository which could justify a commit
        /// This is triggered by a flushCmd issuing a transaction.completion()
        /// </summary>
        public virtual void Flush()
        {
            // A transparent copy keeps no pull state, so there is nothing to flush.
            if ((!isDicomCopy))
            {
                // Pulling must stop before Perform runs again, so that the remaining pull reaches
                // the end and sets doFlush, closing any open contexts.
                processor.StopPullFromSource();
                // Once completion has been detected, do a normal Perform to close every current context
                // i.e set doFlush
                Perform();
            }
        }

        /**
         * Close the Lazy Bulk associated with the dataObject or with each dataObject
         * contained in the frameVector in case the object is a multiframe.
         */
        private void CloseLazyBulk(IDataObject dataObject, ArrayList frameVector, bool derivedFromMF)
        {
            if (dataObject == null)
            {
                return;
            }


            // If has to close lazy bulk of the frame it shares the same file handler as the parent, hence no need to close the parent bulk data.
            // if this condition is removed then when the the repository closes tries to delete the lazy bulk which unfortunately fails due the sharing of the file handlers.
            if (dataObject is IDataObjectLazyBulk && !derivedFromMF)
            {
                // For a multi-frame parent with no buffered frames, the parent's own bulk data is
                // closed instead.
                if (MultiFrameUtils.IsMultiFrameImage(dataObject) && frameVector != null)
                {
                    {
                        for (int i = 0; i < frameVector.Count; i++)
                        {
                            ((IDataObjectLazyBulk)frameVector[i]).CloseLazyBulkData();
                        }
                    }
                }
                else
                {
                    ((IDataObjectLazyBulk)dataObject).CloseLazyBulkData();

                }
            }
        }


        /// <summary>
        /// Check where should be stopped at invalid objects.
        /// </summary>
        /// <param name="transferSettings"></param>
        /// <returns>True only when the setting is "STOP".</returns>
        bool GetStopAtInvalidObjects(ITransferSettings transferSettings)
        {
            string str = transferSettings.GetStringValue(null, null, 0x30011071u);
            // The comparison ignores case. A missing value or any value other than STOP leaves
            // skip mode on, and this replaces the field's default of true.
            return ((str != null) && (String.Compare(str, "STOP", true) == 0));
        }


        /// <summary>
        /// Set the command so the delegate can get information about the requested action
        /// </summary>
        public virtual IDaemonCmd ExtendedCommand
        {
            set { extendedCmd = value; }
        }


        /// <summary>
        /// Log audit trail records.
        /// </summary>
        public virtual void LogAuditRecord()
        {
            // Audit records are only built when auditing was enabled when the delegate was
            // created.
            if (logAuditRecords)
            {
                AuditTrailUtil.Audit(auditTrailComponent,
                        auditRecordGenerator.ConstructAuditTrailRecords());
            }
        }


        /// <summary>
        /// Perform the transparent copy instead of a transcoding import.
        /// </summary>
        ushort PerformDicomCopy()
        {
            ushort dicomError = (ushort)0;

            // This happens when the constructor could not find a native source or a stream-capable
            // target. That has already been logged there, so only the failure status is returned.
            if (nativeSourceConnection == null || targetConnection == null)
            {
                return (ushort)0xC000;
            }

            try
            {
                // The cast assumes the native connection also implements IDICOMNetworkStreamInput.
                // Otherwise it throws InvalidCastException, which the general catch below turns
                // into status 0xC000.
                IByteInputStream snInStream = ((IDICOMNetworkStreamInput)nativeSourceConnection).NetworkInputStream;
                string transferSyntax = ((IDICOMNetworkStreamInput)nativeSourceConnection).TransferSyntax;
                string associationID = ((IDICOMNetworkStreamInput)nativeSourceConnection).AssociationID;

                ((IDICOMStreamOutput)targetConnection).WriteStream(snInStream, extendedCmd.RequestCommand, transferSyntax, associationID);
            }
            catch (System.IO.IOException ex)
            {
                Log.LogStackTrace(LogEvent.performer, ex);
                Log.LogNonRecoverableError(LogEvent.performer, "IOException received while performing Dicom Copy: " + ex.GetType().FullName, ex);
                dicomError = (ushort)0xC000;
            }
            catch (Exception ex)
            {
                Log.LogStackTrace(LogEvent.performer, ex);
                Log.LogNonRecoverableError(LogEvent.performer, "RuntimeException received while performing Dicom Copy: " + ex.GetType().FullName, ex);
                dicomError = (ushort)0xC000;
            }

            return dicomError;
        }

        internal void DisposeConnectionPlguin()
        {
            // Setting the list to null makes a second call do nothing.
            if (connectionPlugins != null)
            {
                PluginUtil.DisposePlugins(connectionPlugins);
                connectionPlugins = null;
            }
        }

        private IDataObject CreateFakeMetaHeader()
        {
            IDataObject requestObject = extendedCmd.RequestCommand;
            IDataObject metaHeader = (IDataObject)Broker.GetBroker("DICOM").CreateInstance("IDataObject");
            // getting this broker's dictionary is the responsibilty of the brokered object.
            ((IPkgDataObject)metaHeader).Init(null, DAIDictionaryUtil.DICOMDictionary);
            IDataObjectWriteAccess metaWA = (IDataObjectWriteAccess)metaHeader;

            // This relies on a native source being present, which only exists in copy mode.
            string tsUID = ((IDICOMNetworkStreamInput)nativeSourceConnection).TransferSyntax;
            DataItemsFactoryUtil.SetIString(metaWA, DAITag.TransferSyntaxUID, tsUID);
            string smCUID = DAIUtil.GetStringValue(requestObject, DAITag.AffectedSOPClassUID);
            DataItemsFactoryUtil.SetIString(metaWA, DAITag.MediaStorageSOPClassUID, smCUID);
            string smIUID = DAIUtil.GetStringValue(requestObject, DAITag.AffectedSOPInstanceUID);
            DataItemsFactoryUtil.SetIString(metaWA, DAITag.MediaStorageSOPInstanceUID, smIUID);

            return metaHeader;
        }


        /// <summary>
        /// Throttle the given connections.
        /// </summary>
        /// <param name="theThrottleRateInKbps"></param>
        public virtual void Throttle(int theThrottleRateInKbps)
        {
            // Only a source that supports throttling is affected. Otherwise the call does nothing,
            // and Unthrottle behaves the same way.
            IThrottleConnection throttleConn = sourceConnection as IThrottleConnection;
            if (throttleConn != null)
            {
                throttleConn.Throttle(ThrottleType.DICOMIMPORT, theThrottleRateInKbps);
            }
        }



        /// <summary>
        /// Unthrottle the given connections.
        /// </summary>
        public virtual void Unthrottle()
        {
            IThrottleConnection throttleConn = sourceConnection as IThrottleConnection;
            if (throttleConn != null)
            {
                throttleConn.Unthrottle();
            }
        }
    }
}
