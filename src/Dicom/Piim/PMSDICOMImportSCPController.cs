/*
 * Flattens each composite object pulled from a native repository connection into single objects,
 * handed out one per PullObject call, each with the sequence number of its parent and a
 * transfer-control code. The codec normalizes a composite into a list indexed by level, with
 * frames, voxels or single-frame images held as sub-lists. SetPullIndex compares that list with
 * the previous composite's list to choose the highest level that changed, so parent levels that
 * did not change are not sent again. Sub-lists are drained on later calls before the next
 * composite is pulled, and a change of patient ends the current transfer. Init must run first,
 * since it creates the codec and reference converter the other members use.
 */
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using UIB = Zentevik.EvvaVex.Private.Connectivity.Utilities.PIIMUtils;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// The native code depFactory
    /// (the layer below this online repository) returns composite objects.<br />
    /// Each composite, however, consists of a (tree) structure of individual DORLELIO objects.<br />
    /// This class will arrange this tree structure in a one-dimensional list, using
    /// a pre-order traversal of the tree.<br />
    /// This list is returned when pulling the object.
    /// </summary>
	public class PMSDICOMImportSCPController:
        Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim.IDICOMPMSController,
        Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.ISetConnectionUsageContext,
        Zentevik.EvvaVex.Private.Interfaces.Utilities.IConfiguration,
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataSourceConnection,
        Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network.IRequestDataRepositoryConnection
    {
        /// <summary>
        /// Configuration object; Init and the ConfigurationData setter both pass it on to the
        /// codec, so the codec works with this same object.
        /// </summary>
        protected internal Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject configurationData;
        /// <summary>
        /// Counter for the sequence number of the next emitted object. SetPullIndex sets it to 6
        /// when there is no earlier composite and to 1 on a new patient, and the end of a transfer
        /// resets it to 1. Levels, frames and voxels take one number each; a run of single-frame
        /// images adds its count minus one.
        /// </summary>
        private short sequenceNumber = -2;
        /// <summary>
        /// Level constants sit one above the pull index: pullIndex p is position p in a plain
        /// normalized list. So pullIndex + 1 == imageIndex means pullIndex is 0, and pullIndex ==
        /// patientIndex - 1 means the patient entry at position 4.
        /// </summary>
        private const int voxelIndex = -1;
        private const int frameIndex = 0;
        private const int imageIndex = 1;
        private const int seriesIndex = 2;
        private const int examinationIndex = 3;
        private const int studyIndex = 4;
        private const int patientIndex = 5;
        /// <summary>
        /// List of the composite being emitted. PullObject swaps it with newNormalized before each
        /// native pull, so newNormalized then holds the previous composite's list, which
        /// SetPullIndex compares against.
        /// </summary>
        private IList currentNormalized = new ArrayList(5);
        private IList newNormalized = new ArrayList(5);
        /// <summary>
        /// Per-level sequence numbers: SetPullIndex stores the number of list position i at entry i
        /// + 1, so entry pullIndex + 2 is the parent of the object at pullIndex. Entry 0 receives a
        /// spectroscopy frame's number so its voxels can name it as parent. The initial values
        /// number positions 4 to 0 as 1 to 5 for the first composite, with parent 0 for position 4.
        /// </summary>
        private int[] parentSequenceNrs = new int[] {6, 5, 4, 3, 2, 1, 0};
        /// <summary>
        /// Position in the normalized list of the next object to emit; it counts down to -1, and at
        /// -1 the next call pulls a new composite.
        /// </summary>
        private int pullIndex = -1;
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dorlelioDataDictionary;
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection nativeReposConnection;
        Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.ICodec dorlelioDicomCodec;
        Zentevik.EvvaVex.Public.Interfaces.Miscellaneous.IBroker contextBroker;
        /// <summary>
        /// The frame list, voxel list and single-frame image list of the current composite are each
        /// drained by later PullObject calls, using the read position declared next to each list.
        /// </summary>
        ArrayList frameVector = null;
        int pullFrameIndex = 0;
        ArrayList voxelVector = null;
        int pullVoxelIndex = 0;
        /// <summary>
        /// Offset of the current frame's voxels inside voxelVector. It advances by voxelsInOneFrame
        /// after each frame's voxels and resets once it reaches nrOfFrames * voxelsInOneFrame.
        /// </summary>
        int voxelIncrement = 0;
        int voxelsInOneFrame = 0;
        int nrOfFrames = 0;
        ArrayList sfImageVector = null;
        int pullSFImageIndex = 0;
        /// <summary>
        /// Maps references between multi-frame and single-frame instances. Init creates it through
        /// the broker; the end of a transfer and CloseSourceConnection clear its mapping.
        /// </summary>
        Zentevik.EvvaVex.Private.Interfaces.Process.IReferenceConversion referenceConverter = null;
        /// <summary>
        /// SOP Instance UID of the composite being emitted, used as the multi-frame reference for
        /// each single-frame image that is not a VolumeDefinition.
        /// </summary>
        string compositeSOPInstanceUID;

        /// <summary>
        /// The broker comes from the context of dorlelioLevel, which must implement IBrokerContext.
        /// The codec receives the native dictionary only when the native connection offers one;
        /// otherwise it receives null.
        /// </summary>
        public virtual void Init(
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository dorlelioLevel,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection dorlelioConnection,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dataDictionary,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository nativeLevel,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection nativeConnection,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject config)
        {
            this.configurationData = config;
            this.dorlelioDataDictionary = dataDictionary;
            this.nativeReposConnection = nativeConnection;
            this.contextBroker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(((Private.Interfaces.Utilities.IBrokerContext) dorlelioLevel).BrokerContext);

            Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary nativeLevelDataDictionary
                         = null;

            if (nativeReposConnection is Public.Interfaces.DataAccess.InformationModels.IGetDataDictionary)
                  nativeLevelDataDictionary = ((Public.Interfaces.DataAccess.InformationModels.IGetDataDictionary) nativeReposConnection).Dictionary;

            this.dorlelioDicomCodec = new PMSDICOMCodec(dorlelioDataDictionary, nativeLevelDataDictionary, nativeConnection);

            // Input parameters reach the codec only when the connection supplies a non-null set
            // and the codec accepts them.
            if (dorlelioConnection is Private.Interfaces.Utilities.IInParamsConfiguration) {
                Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject inParams =
                    ((Private.Interfaces.Utilities.IInParamsConfiguration) dorlelioConnection).InParamsData;

                if(inParams != null && dorlelioDicomCodec is Private.Interfaces.Utilities.IInParamsConfiguration)
                    ((Private.Interfaces.Utilities.IInParamsConfiguration) dorlelioDicomCodec).InParamsData = inParams;
            }

            ((Private.Interfaces.Utilities.IConfiguration) dorlelioDicomCodec).ConfigurationData = this.configurationData;
            // The converter is obtained from the broker by interface name; PullObject uses it for
            // the patient ID and for reference mapping and conversion.
            this.referenceConverter = (Zentevik.EvvaVex.Private.Interfaces.Process.IReferenceConversion)
                                      this.contextBroker.CreateInstance("IReferenceConversion");
        }

        /// <summary>
        /// Both context setters and TransferInProgress only forward to the codec, so they must be
        /// called after Init has created it.
        /// </summary>
        public virtual void SetACPImportContext(
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository targetDataRepository,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection targetDataRepositoryConnection,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject targetConfigData)
        {
            ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.ISetConnectionUsageContext) dorlelioDicomCodec).
                SetACPImportContext(targetDataRepository, targetDataRepositoryConnection, targetConfigData);
        }

        public virtual void SetACPExportContext(
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository sourceDataRepository,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection sourceDataRepositoryConnection,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject sourceConfigData)
        {
            ((Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.ISetConnectionUsageContext)dorlelioDicomCodec).
                SetACPExportContext(sourceDataRepository, sourceDataRepositoryConnection, sourceConfigData);
        }

        public virtual bool TransferInProgress
        {
            set
            {
                ((Private.Interfaces.DataAccess.Repository.ISetConnectionUsageContext) dorlelioDicomCodec).TransferInProgress =
                    value;
            }
        }

		#region PMSDICOMController
        public virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject ConfigurationData
        {
            get { return configurationData; }
            // The value is stored even before Init. The codec gets it only once it exists, and
            // Init passes the stored value on anyway.
            set
            {
                configurationData = value;
                if (dorlelioDicomCodec != null)
                    ((Zentevik.EvvaVex.Private.Interfaces.Utilities.IConfiguration) dorlelioDicomCodec).ConfigurationData =
                        configurationData;
            }
        }
		#endregion

        /// <summary>
        /// Works through its sources in a fixed order: remaining single-frame images, the voxels of
        /// the current frame, remaining frames, then a new composite from the native connection
        /// when pullIndex is below zero, and finally the object at pullIndex. A null result with
        /// transferControl 2 (STOP) marks either the end of the native data or a change of patient.
        /// After a change of patient, the next call continues with the new composite, which is
        /// already normalized.
        /// </summary>
        public virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject PullObject(
            out int parentSequenceNumber,
            out int transferControl)
        {
            // Defaults only; every return path below sets both out values.
            parentSequenceNumber = -1;
            transferControl = -1;
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject dorlelioObject = null;

            // Single-frame images hang under the object at position 1. They are drained with
            // pullIndex at 0, so their parent is entry 2. On the last image pullIndex drops to -1,
            // so the next call pulls a new composite, and position 0 is cleared as after any
            // finished composite.
            if(sfImageVector != null &&
               pullSFImageIndex != sfImageVector.Count)
            {
                dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject) sfImageVector[pullSFImageIndex];                
                parentSequenceNumber = parentSequenceNrs[pullIndex + 2];
                pullSFImageIndex++;
                transferControl = 1;
                if(pullSFImageIndex == sfImageVector.Count)
                {
                    pullIndex--;
                    // Images take no number each; the run adds its count minus one, so 4 images
                    // advance sequenceNumber by 3.
                    sequenceNumber += (short)(pullSFImageIndex - 1);
                    currentNormalized[0] = null;
                }
                // VolumeDefinition objects get no multi-frame mapping; every other image is mapped
                // to the composite's SOP Instance UID.
                if(!dorlelioObject.IsKindOfType("VolumeDefinition"))
                    referenceConverter.SetMappingForMFReference(dorlelioObject, compositeSOPInstanceUID);
                
                return dorlelioObject;
            }
            sfImageVector = null;
            pullSFImageIndex = 0;

            // Voxels belong to the frame returned just before, whose number is in entry 0.
            // Example: 12 voxels and 3 frames give 4 per frame, so frame k takes voxelVector[4k]
            // to voxelVector[4k + 3].
            if (voxelVector != null &&
                pullVoxelIndex != voxelsInOneFrame)
            {
                dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject) voxelVector[pullVoxelIndex + voxelIncrement];
                pullVoxelIndex++;
                sequenceNumber++;
                parentSequenceNumber = parentSequenceNrs[pullIndex + 1];
                transferControl = 1;

                return dorlelioObject;
            }
            // Reaching this point ends one frame's voxels, or there are none. The offset moves to
            // the next frame's block, and everything resets after the last block. With no voxels
            // both sides of the test are 0, so the reset happens at once.
            pullVoxelIndex = 0;
            voxelIncrement += voxelsInOneFrame;
            if (voxelIncrement == nrOfFrames*voxelsInOneFrame)
            {
                voxelVector = null;
                voxelsInOneFrame = 0;
                voxelIncrement = 0;
            }

            ArrayList voxelList = null;
            // Frames are drained with pullIndex at -1, so their parent is entry 1, the image's
            // number.
            if (frameVector != null &&
                pullFrameIndex != frameVector.Count)
            {
                dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject) frameVector[pullFrameIndex];
                if (dorlelioObject.IsKindOfType("SpectroscopyFrame"))
                {
                    // Saved before the increment below, so entry 0 equals this frame's own
                    // sequence number.
                    parentSequenceNrs[0] = sequenceNumber;
                    if (voxelVector == null)
                    {
                        // The voxel list is taken only once, at the first spectroscopy frame, and
                        // only if its first element is a Voxel. voxelsInOneFrame uses integer
                        // division by the frame count.
                        voxelList = (ArrayList) currentNormalized[0]; // expect Frame Nr. 1 to have the list of Voxels
                        if (((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)voxelList[0]).IsKindOfType("Voxel"))
                        {
                            voxelVector = voxelList;
                            nrOfFrames = frameVector.Count;
                            voxelsInOneFrame = voxelVector.Count/nrOfFrames;
                        }
                    }
                }
                pullFrameIndex++;
                sequenceNumber++;
                parentSequenceNumber = parentSequenceNrs[pullIndex + 2];
                transferControl = 1;

                return dorlelioObject;
            }
            frameVector = null;
            pullFrameIndex = 0;

            // The next composite is pulled only after everything from the previous one has been
            // emitted.
            if(pullIndex < 0)
            {
                Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject compositeObject;

                //1. Pull next object from native level
                try
                {
                    compositeObject =
                      ((Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataSourceConnection)nativeReposConnection)
                      .PullObject(out parentSequenceNumber, out transferControl);

                    // No further composite: answer STOP with parent 0, and reset the mapping, pull
                    // index and sequence number so the next transfer starts fresh.
                    if (compositeObject == null)
                    {
                        parentSequenceNumber = 0;
                        transferControl = 2;

                        if (referenceConverter != null)
                            referenceConverter.ClearHashMapping();
 
                        pullIndex = -1;
                        sequenceNumber = 1;

                        return null;
                    }

                    // The swap keeps the previous composite's list in newNormalized for
                    // SetPullIndex to compare against.
                    IList tempNormalized = currentNormalized;
                    currentNormalized = newNormalized;
                    newNormalized = tempNormalized;

                    // Tags (0008,0018) and (0010,0020) are the DICOM SOP Instance UID and Patient
                    // ID.
                    compositeSOPInstanceUID = DAIUtil.GetStringValue(compositeObject, 0x00080018u);

                    string dorlelioPatientID = DAIUtil.GetStringValue(compositeObject, 0x00100020u);

                    referenceConverter.ActivePatientID = dorlelioPatientID;

                    // 2. Normalize the Composite
                    try
                    {
                        currentNormalized = dorlelioDicomCodec.CompositeToNormalized(compositeObject, "IPersistentDataObject");

                        if (currentNormalized == null || currentNormalized.Count == 0)
                            throw new FailException("Could not normalize the CompositeDataObject");

                    }
                    catch
                    {
                        // On any failure the swap is undone, so the previous composite's list is
                        // again the one the next pull keeps for comparison. Lazily loaded bulk
                        // data of the failed composite is closed before rethrowing.
                        tempNormalized = currentNormalized;
                        currentNormalized = newNormalized;
                        newNormalized = tempNormalized;

                        if (compositeObject is Private.Interfaces.DataAccess.DataObject.IDataObjectLazyBulk)
                            ((Private.Interfaces.DataAccess.DataObject.IDataObjectLazyBulk)compositeObject).
                                CloseLazyBulkData();

                        throw;                        
                    }

                    //3. Set the pullIndex
                    bool samePatient = SetPullIndex(tempNormalized, parentSequenceNumber);

                    // The STOP return leaves pullIndex at 4 with the new composite already
                    // normalized, so the next call emits the new patient's objects without pulling
                    // again.
                    if (!samePatient)
                    {
                        // When we send the stop the newnormalized should be reset;
                        // Otherwise the detection of a new patient will not occur again.
                        if (LogEvent.repositoryConnection.isOn)
                            Log.LogInfo(LogEvent.repositoryConnection,
                                @"New patient to be pulled; stop current Transfer (TC = STOP) and start new one");
                        
                        parentSequenceNumber = 0;
                        transferControl = 2;

                        tempNormalized.Clear();

                        return null;
                    }
                }
                catch(NotPresentException nEx)
                {
                    const string errMess = "Could not compare objects; some attributes were not present:";
                    throw new FailException(errMess + nEx.Message, nEx);
                }
            }

            bool framePresent = false;

            // A sub-list at position 0 means frames, voxels or single-frame images are present.
            // The kind is decided from the first element of the list at position 0 or, if position
            // 1 is also a list, of the list at position 1.
            if (currentNormalized[0] is ArrayList)
            {
                // Determine if a frame plane is present in the acp object
                // Either at level 0 or at level 1 depending on if the acp object contains stacks
                int frameIndex = 0;
                int imageIndexOffset = 1;
                ArrayList frameOrImage = (ArrayList) currentNormalized[frameIndex];
                Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject subObject =
                    (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)frameOrImage[0];

                if (currentNormalized[1] is ArrayList)
                {
                    frameIndex = 1;
                    frameOrImage = (ArrayList) currentNormalized[frameIndex];
                    subObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject) frameOrImage[0];

                    if (subObject.IsKindOfType("SpectroscopyFrame"))
                    {
                        // The layout [voxels, spectroscopy frames, image, ...] puts the image two
                        // places up, so level objects are read at pullIndex + 2 instead of
                        // pullIndex + 1.
                        imageIndexOffset = 2;
                    }
                }

                if (subObject != null &&
                    (subObject.IsKindOfType("Frame") ||
                     subObject.IsKindOfType("SpectroscopyFrame") ||
                     subObject.IsKindOfType("VolumeDefinition")))
                {
                    // The frame list is kept for draining once the image, at pullIndex 0, has been
                    // emitted.
                    dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)currentNormalized[pullIndex + imageIndexOffset];
                    if ((pullIndex + 1) == imageIndex)
                    {
                        framePresent = true;
                        frameVector = frameOrImage;
                        pullFrameIndex = 0;
                    }
                }
                else // SFImageVector
                {
                    // Otherwise the list at position 0 holds single-frame images, which are
                    // registered when the object at position 1 is emitted.
                    dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)currentNormalized[pullIndex];
                    if ((pullIndex + 1) == seriesIndex)
                    {
                        sfImageVector = frameOrImage;
                        
                        // Tag (0008,0016), the SOP Class UID of the first image, becomes the
                        // single-frame reference when that element is an Image.
                        if(((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)sfImageVector[0]).IsKindOfType("Image"))
                            referenceConverter.SFReference = DAIUtil.GetStringValue((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)sfImageVector[0], 0x00080016u);

                        pullSFImageIndex = 0;
                    }
                }
            }
            else
            {
                // Without sub-lists, presentation states and SR and KOS documents have their
                // multi-frame references rewritten to single-frame ones before they are returned.
                dorlelioObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)currentNormalized[pullIndex];
                if (dorlelioObject.IsKindOfType("PresentationState") ||
                    dorlelioObject.IsKindOfType("SRDocument") ||
                    dorlelioObject.IsKindOfType("KOSDocument"))
                {
                    dorlelioObject = referenceConverter.ConvertMFReference2SFReference(dorlelioObject, true);
                }
            }

            // START is sent when entry pullIndex holds 2. Numbering a new patient produces this at
            // pullIndex 4: the patient gets 1 and the next level gets 2. Every other object
            // continues the transfer.
            parentSequenceNumber = parentSequenceNrs[pullIndex + 2];
            if (parentSequenceNrs[pullIndex] == 2)
            {
                transferControl = 0;
            }
            else
            {
                transferControl = 1;
            }

            // The code-to-name mapping serves the log line only; at this point transferControl is
            // 0 or 1.
            if(LogEvent.repositoryConnection.isOn)
                {
                string s;
                switch (transferControl)
        	    {
		        case 0:
                    s = "START";
                    break;
                case 1:
                    s = "CONTINUE";
                    break;
                case 2:
                    s = "STOP";
                    break;
                case 3:
                    s = "STARTSTOP";
                    break;
                default:
                    s = "UNKNOWN";
                    break;
        	    }               

                Log.LogInfo(LogEvent.repositoryConnection,
                            @"Pulling object with sequence `" + parentSequenceNrs[pullIndex] + @"' is a child of `" + parentSequenceNumber + @"' (TC = " + s + @")");
                }
            // work our way 'up' - so at the end pullIndex will be set back to -1
            pullIndex--;
            // Clearing position 0 once a composite without frames is finished means that, after
            // the swap, SetPullIndex does not treat that position as a sub-list of the previous
            // composite.
            if (!framePresent && pullIndex < 0)
                currentNormalized[0] = null;

            return dorlelioObject;
        }

        /// <summary>
        /// Chooses where emission of the new composite starts and renumbers the levels that will be
        /// sent. Sub-lists are first taken out of both lists so their positions line up with plain
        /// lists, then put back at the end. Returns false only when the patient at position 4
        /// differs.
        /// </summary>
        private bool SetPullIndex(IList oldNormalized, int parentSequenceNumber)
        {
            bool samePatient = true;

            ArrayList childList = null;

            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject dataObject;

            //1. Remove list of voxels

            ArrayList currentSubList = null;
            ArrayList oldSubList = null;
            ArrayList currentVoxels = null;
            ArrayList oldVoxels = null;

            int currentListIndex = 0;
            int oldListIndex = 0;

            // If position 1 is also a list and position 0 holds voxels, the voxels are removed
            // first and the frame list, now at position 0, is removed next. Otherwise the list at
            // position 1 is removed when position 1 is a list, and the list at position 0 when it
            // is not.
            if (currentNormalized[0] is ArrayList)
            {
                //MR Case
                if (currentNormalized[1] is ArrayList)
                {
                    currentListIndex = 1;
                    childList = (ArrayList) currentNormalized[0];
                    dataObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)childList[0];
                    if (dataObject.IsKindOfType("Voxel"))
                    {
                        // remove the voxels from the currentNormalized list                        
                        currentVoxels = (ArrayList)currentNormalized[0];
                        currentNormalized.RemoveAt(0);
                        currentListIndex = 0;
                    }
                }
                childList = (ArrayList)currentNormalized[currentListIndex];
                dataObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)childList[0];

                // remove the list with frames from the currentNormalized list
                currentSubList = (ArrayList)currentNormalized[currentListIndex];
                currentNormalized.RemoveAt(currentListIndex);
            }
            //2. Remove list of voxels
            if (oldNormalized.Count != 0 && oldNormalized[0] is ArrayList)
            {
                //MR Case
                // Input image file
                if (oldNormalized[1] is ArrayList)
                {
                    oldListIndex = 1;
                    childList = (ArrayList)oldNormalized[0];
                    dataObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)childList[0];
                    if (dataObject.IsKindOfType("Voxel"))
                    {
                        // remove the voxels from the oldNormalized list                        
                        oldVoxels = (ArrayList)oldNormalized[0];
                        oldNormalized.RemoveAt(0);
                        oldListIndex = 0;
                    }
                }

                childList = (ArrayList)oldNormalized[oldListIndex];
                dataObject = (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)childList[0];

                // remove the list with frames from the oldNormalized list
                oldSubList = (ArrayList)oldNormalized[oldListIndex];
                oldNormalized.RemoveAt(oldListIndex);
            }


            // if list only contained voxels this is also empty list
            if (oldNormalized.Count == 0)
            {
                // no previous patient pulled assume at level WHOLESERIES;
                sequenceNumber = 1 + 5;
                pullIndex = 4;
            }
            else if (UIB.EqualKeyAttributes((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)oldNormalized[1], (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)currentNormalized[1]))
            {
                // Only the image level has to be written; ignore Voxel and Frame
                pullIndex = 0; // == image level

                // Position 1 has the same key attributes: only position 0 is sent again, with the
                // next number, under the parent numbers already stored.
                parentSequenceNrs[1] = sequenceNumber;
               
                sequenceNumber++;
            }
            else
            {
                // Walks down from the patient at position 4 and stops at the first position whose
                // key attributes differ. If positions 4 to 2 match, i ends at 1, since position 1
                // is already known to differ. Example: positions 4 and 3 match and 2 differs, so
                // pullIndex is 2 and positions 2, 1 and 0 get the next three numbers in entries 3,
                // 2 and 1.
                int i = patientIndex; // = 5
                while (i > 1)
                {
                    if (!UIB.EqualKeyAttributes((Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)currentNormalized[i - 1],
                                               (Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject)oldNormalized[i - 1]))
                    {
                        i--;
                        break;
                    }
                    i--;
                }

                pullIndex = i;

                // A differing patient restarts numbering at 1, so the patient gets 1 and the next
                // level 2, which PullObject reads as START.
                if(pullIndex == patientIndex - 1)
                    sequenceNumber = 1;  // new patient; so reset sequence numbers

                // set new parents for resting hierachy 0-based
                // if there was no parent sequencenumber for this patient
                // parentSequenceNrs will be zero and will be returned as such
                for (; i >= 0; i--)
                {
                    parentSequenceNrs[i + 1] = sequenceNumber;
                    sequenceNumber++;
                }
                if (pullIndex == patientIndex - 1)
                    samePatient = false;                
            }
            // The sub-lists go back before the voxels, so inserting the voxels at 0 afterwards
            // restores the layout [voxels, frames, ...].
            if(currentSubList != null)
                 currentNormalized.Insert(currentListIndex, currentSubList);
            if(oldSubList != null)
                 oldNormalized.Insert(oldListIndex, oldSubList);

            if(currentVoxels != null)
                 currentNormalized.Insert(0, currentVoxels);
            if(oldVoxels != null)
                 oldNormalized.Insert(0, oldVoxels);            

            return samePatient;
        }

        public virtual IList PullObjects(out int parentSequenceNumber, out int transferControl)
        {
            // Batch pulling is not offered; this method always throws.
            throw new FailException("'PullObjects' not implemented yet.");
        }

        /// <summary>
        /// Only the reference converter's mapping is reset; the native connection is not closed
        /// here.
        /// </summary>
        public virtual void CloseSourceConnection()
        {
            if (LogEvent.repositoryConnection.isOn)
                Log.LogInfo(LogEvent.repositoryConnection, "reference converter is reset in PMSDICOMImportSCPController");

            if(referenceConverter != null)
                referenceConverter.ClearHashMapping();           
        }

        /// <summary>
        /// Both request accessors forward to the native connection, which must implement
        /// IRequestDataRepositoryConnection for the cast to succeed.
        /// </summary>
        public virtual Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network.IDaemonCmd PullDICOMRequestCommand()
        {
            return ((Private.Connectivity.Interfaces.Dicom.NativeModel.Network.IRequestDataRepositoryConnection)this.nativeReposConnection).PullDICOMRequestCommand();
        }

        public virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject PullDICOMRequestData()
        {
            return ((Private.Connectivity.Interfaces.Dicom.NativeModel.Network.IRequestDataRepositoryConnection)this.nativeReposConnection).PullDICOMRequestData();
        }
    }
}
