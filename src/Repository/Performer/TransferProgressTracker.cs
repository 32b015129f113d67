/*
 * Turns push events from an export into one progress fraction between 0 and 1 and passes it to an
 * IPerformerProgressTracker. In DICOM export mode, each composite object announces its frame count
 * when its push starts. Earlier composites then count as completed, and the float given to
 * ReportProgress adds a partial share of the current composite. In the other mode, each finished
 * frame, voxel, volume definition or single-frame image adds one completed unit. Completion should
 * be set before any report, since Report divides by that total, and while a delayed push is active
 * PushStart and PushDone ignore objects.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;



using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    public sealed class TransferProgressTracker : IProgressListener, ITransferProgressTracker
    {
        public TransferProgressTracker(IPerformerProgressTracker tracker, bool inDicomExportMode)
        {
            performerProgressTracker = tracker;
            dicomExportMode = inDicomExportMode;
        }

        #region IProgressListener

        public void ReportProgress(float valuefloat)
        {
            dicomProgress = valuefloat;
            Report();
        }

        public void DelayedPushStart(int nrOfLeaves)
        {
            // The current composite is reduced by one before being folded into the completed
            // count, so one of its frames is not counted as completed; the delayed push then
            // becomes the current composite with nrOfLeaves frames.
            nrFramesInCurrentComposite--;
            DicomExportModeNext(nrOfLeaves);
        }

        public void DelayPush(bool doDelay)
        {
            delayPushBool = doDelay;
        }
            
        public void DelayedPushDone()
        {
            delayPushBool = false;

            // Only DICOM mode reports here, because the other mode counts progress per finished
            // leaf in PushDone.
            if (dicomExportMode)
            {
                Report();
            }
        }

        public void PushStart(IDataObject dataObject)
        {
            // While DelayPush(true) is in effect, every pushed object is ignored until
            // DelayPush(false) or DelayedPushDone clears the flag.
            if (delayPushBool)
            {
                return;
            }

            if (dicomExportMode)
            {
                // Frames, spectroscopy frames and voxels are leaves inside a composite that has
                // already announced its count, so they start nothing in this mode.
                if (!dataObject.IsKindOfType("Frame") &&
                    !dataObject.IsKindOfType("SpectroscopyFrame") &&
                    !dataObject.IsKindOfType("Voxel"))
                {
                    if (dataObject.IsKindOfType("VolumeDefinition"))
                    {
                        return;
                    }
                    else if (dataObject.IsKindOfType("MFImage"))
                    {
                        int nrOfFrames = MultiFrameUtils.GetNrOfFrames(dataObject, true);

                        DicomExportModeNext(nrOfFrames);
                        return;
                    }
                    else if (dataObject.IsKindOfType("VolumeSet"))
                    {
                        int nrOfFrames = 1; // Only one leaf per non composite volume.

                        // When the object carries this attribute, its integer value replaces the
                        // single-leaf count.
                        if (dataObject.HasAttribute(536965291u))
                        {
                            nrOfFrames = DAIUtil.GetIntegerValue(dataObject, DAIDictionaryUtil.PIIMDICOMDictionary, 536965291u);
                        }

                        DicomExportModeNext(nrOfFrames);
                        return;
                    }
                    else if (dataObject.IsKindOfType("EnhancedSpectroscopy"))
                    {
                        int nrOfFrames = MultiFrameUtils.GetNrOfVoxels(dataObject);

                        DicomExportModeNext(nrOfFrames);
                        return;
                    }
                    else if (dataObject.IsKindOfType("SFImage"))
                    {
                        DicomExportModeNext(1);
                        return;
                    }
                    else
                    {
                        // Any other object starts a one-frame composite only if it carries this
                        // attribute; otherwise the current composite continues.
                        if (dataObject.HasAttribute(524312u))
                        {
                            DicomExportModeNext(1);
                        }
                    }
                }
            }
        }

        public void PushDone(IDataObject dataObject)
        {
            if (delayPushBool)
            {
                return;
            }

            if (dicomExportMode)
            {
                // When the object carries this attribute, the DICOM path reports. Only
                // non-composite objects that also lack the second attribute mark the current
                // composite fully done.
                if (dataObject.HasAttribute(524312u))
                {
                    if (!dataObject.IsKindOfType("MFImage")
                        && !dataObject.IsKindOfType("EnhancedSpectroscopy")
                        && !dataObject.IsKindOfType("VolumeSet")
                        && !dataObject.HasAttribute(2145386512u))
                    {
                        dicomProgress = 1.0f;
                    }

                    Report();
                }
            }
            else
            {
                // Leaves add one unit each. MFImage and EnhancedSpectroscopy add nothing on
                // completion, because their frames or voxels were already counted one by one.
                if (dataObject.IsKindOfType("Frame") || dataObject.IsKindOfType("Voxel") || dataObject.IsKindOfType("VolumeDefinition"))
                {
                    OtherExportModeDoneFrameOrLeaf();
                    Report();
                }
                else
                {
                    if (dataObject.IsKindOfType("MFImage"))
                    {

                    }
                    else if (dataObject.IsKindOfType("EnhancedSpectroscopy"))
                    {

                    }
                    else if (dataObject.IsKindOfType("SFImage"))
                    {
                        OtherExportModeDoneFrameOrLeaf();
                        Report();
                    }
                    else
                    {
                        if (dataObject.HasAttribute(524312u))
                        {
                            OtherExportModeDoneFrameOrLeaf();
                            Report();
                        }
                    }
                }
            }
        }

        public void ReportProgressOnAdditionalFile()
        {
            // Counts one extra unit in either mode, clamped at the total like every other unit.
            OtherExportModeDoneFrameOrLeaf();
            this.Report();
        }

        /// <summary> Sets the completion. </summary>
        /// <param name="value"> The value. </param>
        public int Completion
        {
            set
            {
                // Write-only: sets the total that every report divides by and that the completed
                // count is clamped to.
                nrFramesTotal = value;
            }
        }

        #endregion

        #region Private

        /// <summary> Next dicom export mode. </summary>
        /// <param name="nrFramesOrLeaf"> The nr frames or leaf. </param>
        private void DicomExportModeNext(int nrFramesOrLeaf)
        {
            // Folds the previous composite into the completed count, clamps it to the total, and
            // starts the new composite with no partial progress. Example: total 10, completed 3,
            // current 4, then Next(2) gives completed 7, current 2, partial 0.
            nrFramesCompleted += nrFramesInCurrentComposite;

            if (nrFramesCompleted > nrFramesTotal)
            {
                nrFramesCompleted = nrFramesTotal;
            }

            nrFramesInCurrentComposite = nrFramesOrLeaf;
            dicomProgress = 0.0f;
        }

        /// <summary> Others the export mode done frame or leaf. </summary>
        private void OtherExportModeDoneFrameOrLeaf()
        {
            // The completed count never exceeds the total, so repeated or extra leaves cannot push
            // progress past the end.
            if (nrFramesCompleted < nrFramesTotal)
            {
                nrFramesCompleted++;
            }
        }

        /// <summary> Reports this object. </summary>
        private void Report()
        {
            progress = (float)nrFramesCompleted / (float)nrFramesTotal;

            if (dicomExportMode)
            {
                // The partial progress is weighted by the current composite's share of the total.
                // Example: completed 7, total 10, current 2, partial 0.5 gives 0.7 + 0.5 × 0.2 =
                // 0.8.
                progress += dicomProgress * ((float)nrFramesInCurrentComposite / (float)nrFramesTotal);
            }

            // Clamped because the completed count plus the current composite can exceed the total.
            if (progress > 1.0f)
            {
                progress = 1.0f;
            }

            // The message is built only when the userProgress log event is switched on.
            if (LogEvent.userProgress.isOn)
            {
                string progresString = null;

                if (dicomExportMode)
                {
                    progresString = "UserProgress: " + nrFramesCompleted + "/" + nrFramesTotal + " + " + dicomProgress + " of " + nrFramesInCurrentComposite + " --> " + progress * 100 + "%";
                }
                else
                {
                    progresString = "UserProgress: " + nrFramesCompleted + "/" + nrFramesTotal + " --> " + progress * 100 + "%";
                }

                Log.LogInfo(LogEvent.userProgress, progresString);
            }

            // Passes itself along with the value, so the performer tracker knows which tracker the
            // progress comes from.
            this.performerProgressTracker.RegisterProgress(this, progress);
        }
        #endregion

        #region Fields

        /// <summary> True to export mode. </summary>
        private bool dicomExportMode;

        /// <summary> Number of frames total. </summary>
        private int nrFramesTotal;

        /// <summary> Number of frames completed. </summary>
        private int nrFramesCompleted;

        /// <summary> Number of frames in current composite. </summary>
        private int nrFramesInCurrentComposite;

        /// <summary> The dicom progress. </summary>
        private float dicomProgress;

        /// <summary> True to delay push bool. </summary>
        private bool delayPushBool;

        /// <summary> The progress. </summary>
        private float progress;

        private IPerformerProgressTracker performerProgressTracker;
        #endregion
    }
}
