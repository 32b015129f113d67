/*
 * Builds up cached MPPS records from the series and image references in a job's cookies.
 * InitializeSteps reads the cache directory, the modality repository id and two parallel input
 * arrays (examination ROIDs and cookies), then opens a cache repository and a modality repository
 * connection. ExecuteStep walks the pairs by index: for each one it loads the examination, finds
 * the SOP instance UID of its MPPS source, loads the cached MPPS by that UID, merges every series
 * excerpt from the cookie into it and writes it back to the cache. The merge works through
 * AccumulateSeriesExcerpt, which settles the series modality, and UpdateMppsObject, which adds or
 * extends a performed-series element. ReleaseResources closes both connections once the performer
 * has completed or failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.Brokering;
using Zentevik.EvvaVex.Private.Base.Job;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>
	/// @ingroup GPIntegration
	/// Class managing the accumulation of mpps information using the PMSDICOMMppsAccumulatorPerformer.
	/// </summary>
	public sealed class PMSDICOMMppsAccumulatorPerformer : Base.Job.Performer.Performer
	{
        /// <summary>
        /// Starts at the system persistency path; InitializeSteps may replace it from the local
        /// system configuration before the cache repository is opened with it.
        /// </summary>
        private String mppsCacheDir = SystemConstants.persistencyPath;
        private IDataRepository mppsCacheRepository;
        private IDataRepositoryConnection mppsCacheConnection;
        private IDataRepositoryConnection modalityConnection;
        /// <summary>
        /// Parallel to cookies: examRoids[i] and cookies[i] describe the same examination, which is
        /// why InitializeSteps fails when the lengths differ.
        /// </summary>
        private String[] examRoids;
        private String modalityRepId;
        private IDataObject[] cookies;

        /// <summary>
        /// Default constructor
        /// </summary> 
        public PMSDICOMMppsAccumulatorPerformer()
            : base()
        {
            name = "PMSDICOMMppsAccumulatorPerformer";
            // A completion of 1 is what ReleaseResources compares Progress against to decide that
            // the work is finished.
            SetCompletion(1);
        }

		/// <summary>
		/// A method initializing the performer.
		/// </summary>
		protected override void InitializeSteps()
        {
            // The cache directory is overridden only when the job carries configuration data;
            // without it the persistency path stays in use.
            if (null != configData)
            {
                IDataObject dorlelioSetting = ConfigurationAccessLayer.Instance.LocalSystem;
                // The current directory is passed as the third argument, so the value read from
                // the local system settings replaces it only when that setting supplies one.
                mppsCacheDir = DAIUtil.GetStringValue(dorlelioSetting, 0x3001101Fu, mppsCacheDir);
                if (LogEvent.mppsPerformer.isOn)
                    Log.LogInfo(LogEvent.mppsPerformer, "Mpps Cache directory set to " + mppsCacheDir);
            }

            IDataObject stepInParameters = InParameters;
            try
            {
                modalityRepId = DAIUtil.GetStringValue(stepInParameters, 0x30012005u);
                if (null == modalityRepId)
                {
                    Log.LogNonRecoverableError(LogEvent.mppsPerformer, modalityRepId + " == null");
                    FailExecution(2);
                }
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Source rep ID " + modalityRepId);

                // Each input parameter is validated right after it is read, so a missing one is
                // reported under its own name before the length check uses it.
                examRoids = DAIUtil.GetDataROIDArrayValue(stepInParameters, 0x30012004u);
                ValidateInputParameter(examRoids, "Exam ROIDs");

                cookies = DAIUtil.GetDataObjectArrayValue(stepInParameters, 0x30012100u);
                ValidateInputParameter(cookies, "Cookie");

                // With 3 ROIDs and 2 cookies, for example, the message reports (3) and (2) and the
                // execution fails instead of pairing them by index.
                int n = examRoids.Length;
                int nc = cookies.Length;
                if (n != nc)
                {
                    Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "# Examination ROIDs (" + n + ") and Cookies (" + nc + ") do not match");
                    FailExecution(2);
                }
                // Must run after the reads above, because it needs both mppsCacheDir and
                // modalityRepId.
                InitializeRepositories();
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Initialized repositories");
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.NotPresentException ex)
            {
                // A NotPresentException from any of the parameter reads above lands here and fails
                // the execution with the same code, 2, as the explicit null checks.
                Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Inadequate input parameters", ex);
                FailExecution(2);
            }
        }

        /// <summary>
        /// Logs a non-recoverable error naming the parameter and fails the execution with code 2
        /// when the value is null; otherwise it does nothing.
        /// </summary>
        private void ValidateInputParameter(object objectValue, String type)
        {
            if (null == objectValue)
            {
                Log.LogNonRecoverableError(LogEvent.mppsPerformer, type + " == null");
                FailExecution(2);
            }
        }

        /// <summary>
        /// Release the modality repostory connection and memory for allocated storage abstraction objects.
        /// </summary>
        internal void ReleaseResources()
        {
            int progressSteps = Completion;
            // With the completion of 1 set in the constructor, a completed performer closes its
            // connections only once Progress has reached 1; a failed one closes them whatever its
            // progress.
            if (((Status == PerformerStatus.Completed) && (progressSteps > 0) && (Progress >= progressSteps)) || (Status == PerformerStatus.Failed))
            {
                if (null != mppsCacheConnection)
                {
                    mppsCacheConnection.CloseRepositoryConnection();
                    // Setting each field to null after closing it turns a second call into a no-op
                    // for that connection.
                    mppsCacheConnection = null;
                }
                if (null != modalityConnection)
                {
                    modalityConnection.CloseRepositoryConnection();
                    modalityConnection = null;
                }
            }
        }

		/// <summary>
		/// Accumulates and prepares MPPS for further processing (export)
		/// (@see CMPPSStatusManagerPerformer).
		/// </summary>
		protected override void ExecuteStep()
        {
            // The loop bound comes from cookies alone; examRoids is indexed by the same i, which
            // depends on the equal-length check in InitializeSteps.
            int nc = cookies.Length;
            for (int i = 0; i < nc; i++)
            {
                IDataObject cookie = cookies[i];
                String examRoid = examRoids[i];
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Exam ROID " + examRoid);

                // Both connections are reached through interface casts (IDataAccess here,
                // IMppsUpdate below), so the repositories opened in InitializeRepositories must
                // support them.
                IPersistentDataObject examination = ((IDataAccess)modalityConnection).AccessObject(examRoid);
                // The cached MPPS record is keyed by this UID, so the examination's MPPS source
                // decides which cache entry every excerpt of this cookie is merged into.
                String sopInstanceUID = GetSopInstanceUid(examination);
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "executeStep(), SOP Instance UID = " + sopInstanceUID);

                IPersistentDataObject mppsCacheData = ((IDataAccess)mppsCacheConnection).AccessObject(sopInstanceUID);
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Mpps Object from cache = " + mppsCacheData);

                // A cookie with a series instance UID at its top level is itself a series excerpt;
                // without one it is treated as an examination excerpt whose series excerpts sit in
                // an array under tag 0x3001102D.
                if (!(cookie.HasAttribute(DataItemTags.DICOM_SERIES_INSTANCE_UID)))
                {
                    if (LogEvent.mppsAccumulator.isOn)
                        Log.LogInfo(LogEvent.mppsAccumulator, "No DICOM_SERIES_INSTANCE_UID at top level in Cookie, assuming Examination Excerpt");
                    // When that array is absent nothing is merged for this cookie, but the cached
                    // object is still written back by the Update below.
                    IDataObject[] seriesExcerptArray = DAIUtil.GetDataObjectArrayValue(cookie, 0x3001102Du);
                    if (null != seriesExcerptArray)
                    {
                        int numExcerpts = seriesExcerptArray.Length;
                        if (LogEvent.mppsAccumulator.isOn)
                            Log.LogInfo(LogEvent.mppsAccumulator, "Cookie has " + numExcerpts + " SeriesExcerpt(s)");
                        for (int j = 0; j < numExcerpts; j++)
                        {
                            IDataObject seriesExcerpt = seriesExcerptArray[j];
                            AccumulateSeriesExcerpt(mppsCacheData, examination, seriesExcerpt);
                        }
                    }
                }
                else
                {
                    if (LogEvent.mppsAccumulator.isOn)
                        Log.LogInfo(LogEvent.mppsAccumulator, "DICOM_SERIES_INSTANCE_UID at top level -> SeriesExcerpt");
                    // All excerpts of one cookie change the same mppsCacheData, and it is written
                    // to the cache only once, after the branch.
                    AccumulateSeriesExcerpt(mppsCacheData, examination, cookie);
                }

                // Update MPPS to cache repository
                ((IMppsUpdate)mppsCacheConnection).Update(mppsCacheData);
            }
        }

        /// <summary>
        /// Works out the modality of one series excerpt and then merges the excerpt into the cached
        /// MPPS object through UpdateMppsObject.
        /// </summary>
        private void AccumulateSeriesExcerpt(IDataObject mppsCacheData, IHierarchicalDataObject examination, IDataObject cookie)
        {
            // A modality in the excerpt itself is used as is; the examination is searched only
            // when it is missing.
            String seriesModality = DAIUtil.GetStringValue(cookie, DataItemTags.DICOM_MODALITY);
            if (null == seriesModality)
            {
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "No DicomModality (0x0008 0x0060) in SeriesExcerpt");

                String seriesInstanceUidCookie = GetSeriesInstanceUid(cookie);

                // Every Series child of the examination is checked by its series instance UID, and
                // a child without one fails the execution inside GetSeriesInstanceUid.
                IList seriesReps = examination.GetChildrenOfType("Series");
                int nChildren = seriesReps.Count;
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Looking for Series " + seriesInstanceUidCookie + " among " + nChildren + " children of examination");
                for (int i = 0; i < nChildren; i++)
                {
                    IDataObject series = (IDataObject)seriesReps[i];
                    String seriesInstanceUid = GetSeriesInstanceUid(series);
                    if (LogEvent.mppsAccumulator.isOn)
                        Log.LogInfo(LogEvent.mppsAccumulator, "Checking    Series " + seriesInstanceUidCookie);
                    // Ordinal comparison, so UIDs must match exactly, character for character; the
                    // first match ends the search.
                    if (0 == string.CompareOrdinal(seriesInstanceUid, seriesInstanceUidCookie))
                    {
                        seriesModality = DAIUtil.GetStringValue(series, DataItemTags.DICOM_MODALITY);
                        if (LogEvent.mppsAccumulator.isOn)
                            Log.LogInfo(LogEvent.mppsAccumulator, "Found matching Series under Examination");
                        break;
                    }
                }

                // Still null here means either no Series child matched or the matching child has
                // no modality itself.
                if (null == seriesModality)
                {
                    Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Unable to determine modality from Exam/Series");
                    FailExecution(2);
                }
            }

            // By this point seriesModality holds a value, taken from the excerpt or from the
            // matching examination series.
            UpdateMppsObject(mppsCacheData, cookie, seriesModality);
            if (LogEvent.mppsAccumulator.isOn)
                Log.LogInfo(LogEvent.mppsAccumulator, "Mpps Object after update = " + mppsCacheData);
        }

        /// <summary>
        /// Reads the series instance UID from any data object, whether a cookie or a Series child,
        /// and fails the execution with code 2 when it is missing.
        /// </summary>
        private String GetSeriesInstanceUid(IDataObject cookie)
        {
            String uid = DAIUtil.GetStringValue(cookie, DataItemTags.DICOM_SERIES_INSTANCE_UID);
            if (null == uid)
            {
                Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Missing DICOM_SERIES_INSTANCE_UID in Cookie");
                FailExecution(2);
            }
            return uid;
        }

        /// <summary>
        /// Merges one series excerpt into the cached MPPS object: it finds or creates the
        /// performed-series element whose series instance UID matches the excerpt and appends the
        /// excerpt's image references to that element's reference sequence.
        /// </summary>
        private void UpdateMppsObject(IDataObject mppsCacheData, IDataObject cookie, String seriesModality)
        {
            String seriesInstanceUid = GetSeriesInstanceUid(cookie);

            UInt32 sequenceTag = DataItemTags.DICOM_REFERENCED_IMAGE_SEQUENCE;
            // For a series whose modality is "PR" the references go under tag 0x00400220 instead
            // of the referenced image sequence; the same tag choice decides both where existing
            // references are read and where the merged list is written.
            if (seriesModality.Equals("PR"))
                sequenceTag = 0x00400220u;

            // A null result (no performed series cached yet) is treated the same as an empty array
            // for the search, but it picks a different branch when the element is stored at the
            // end.
            IDataObject[] performedSeriesArray = DAIUtil.GetDataObjectArrayValue(mppsCacheData, DataItemTags.DICOM_PERFORMED_SERIES_SEQUENCE);
            int numPerformedSeries = 0;
            if (null != performedSeriesArray)
                numPerformedSeries = performedSeriesArray.Length;
            bool needNewPerformedSeries = true;
            if ((numPerformedSeries > 0) && LogEvent.mppsAccumulator.isOn)
                Log.LogInfo(LogEvent.mppsAccumulator, "PERFORMED_SERIES_SEQUENCE already had " + performedSeriesArray.Length + " elements");

            IDataObject performedSeries = null;
            // Stops at the first element whose series instance UID equals the excerpt's; elements
            // without a UID are passed over.
            for (int i = 0; (i < numPerformedSeries) && (false != needNewPerformedSeries); i++)
            {
                IDataObject perfs = performedSeriesArray[i];
                String uid = DAIUtil.GetStringValue(perfs, DataItemTags.DICOM_SERIES_INSTANCE_UID);
                if ((null != uid) && uid.Equals(seriesInstanceUid))
                {
                    needNewPerformedSeries = false;
                    performedSeries = perfs;
                }
            }

            IDataObject[] referencedSeriesArray = null;
            // In a series-level cookie, the array under tag 0x3001102D holds the image items whose
            // SOP class and instance UIDs become references.
            IDataObject[] seriesExcerptArray = DAIUtil.GetDataObjectArrayValue(cookie, 0x3001102Du);
            int numReferencedSeries = 0;
            int numSeriesExcerpts = (null == seriesExcerptArray) ? 0 : seriesExcerptArray.Length;
            
            if (needNewPerformedSeries)
            {
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Creating new PERFORMED_SERIES_SEQUENCE");
                // A new element takes its attributes from the cookie through FilterObject with the
                // MPPS_FILE broker, and it starts with no references, so numReferencedSeries stays
                // 0.
                performedSeries = ((IDataObjectFactory)mppsCacheRepository).CreateDataObject("PerformedSeries");

                DataObjectUtil.FilterObject(performedSeries, cookie, false, 1, Broker.GetBroker("MPPS_FILE"));
            }
            else
            {
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Found PERFORMED_SERIES_SEQUENCE with seriesInstanceUid " + seriesInstanceUid);
                // An element matched in the cache must already carry the reference sequence chosen
                // above; a missing one fails the execution with code 2.
                referencedSeriesArray = DAIUtil.GetDataObjectArrayValue(performedSeries, sequenceTag);

                if (null == referencedSeriesArray)
                {
                    Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Missing Referenced Sequence for " + Tag.ToString(sequenceTag));
                    FailExecution(2);
                }
                numReferencedSeries = referencedSeriesArray.Length;
            }
            // Example: 3 existing references and 2 items in the excerpt give a capacity of 5; if
            // one item's SOP instance UID is already referenced, it is skipped and the sequence
            // ends with 4 entries.
            int outputLength = numReferencedSeries + numSeriesExcerpts;
            // With no items in the excerpt the reference sequence is not rewritten at all, so a
            // new element is stored without one.
            if (0 < numSeriesExcerpts)
            {
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Extending sequence " + Tag.ToString(sequenceTag) + " from " + numReferencedSeries + " to " + outputLength);

                List<IDataObject> newList = new List<IDataObject>(outputLength);
                if (0 < numReferencedSeries)
                {
                    newList.AddRange(referencedSeriesArray);
                    if (LogEvent.mppsAccumulator.isOn)
                        Log.LogInfo(LogEvent.mppsAccumulator, "Copied " + numReferencedSeries + " Item(s)");
                }
                // Collects the SOP instance UIDs already referenced, so that items already present
                // are not referenced a second time.
                List<string> uids = new List<string>();
                foreach (IDataObject ds in newList)
                {
                    string uid = DAIUtil.GetStringValue(ds, DataItemTags.DICOM_REFERENCED_SOP_INSTANCE_UID);
                    uids.Add(uid);
                }
                int skipped = 0;
                foreach (IDataObject ds in seriesExcerptArray)
                {
                    string referencedClassUid = DAIUtil.GetStringValue(ds, 0x00080016u);
                    string referencedSopInstanceUid = DAIUtil.GetStringValue(ds, 0x00080018u);
                    // The uids list is built once before this loop, so the check only looks at
                    // references that existed beforehand; two items in the same excerpt with equal
                    // instance UIDs are both added.
                    if (uids.Contains(referencedSopInstanceUid))
                        skipped++;
                    else
                    {
                        // Each new reference is a fresh "Reference" object from the cache
                        // repository, holding only the item's SOP class UID and SOP instance UID.
                        IDataObject referencedImageItem = ((IDataObjectFactory)mppsCacheRepository).CreateDataObject("Reference");
                        DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)referencedImageItem, DataItemTags.DICOM_REFERENCED_SOP_CLASS_UID, referencedClassUid);
                        DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)referencedImageItem, DataItemTags.DICOM_REFERENCED_SOP_INSTANCE_UID, referencedSopInstanceUid);
                        newList.Add(referencedImageItem);
                    }
                }
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Copied " + numSeriesExcerpts + " new Item(s). Skipped " + skipped + " duplicate Item(s).");
                ((IDataObjectWriteAccess)performedSeries).SetDataObject(sequenceTag, 20, 17, newList.ToArray());
            }
            if (LogEvent.mppsAccumulator.isOn)
                Log.LogInfo(LogEvent.mppsAccumulator, "performedSeries: " + performedSeries);

            // The results of the cumulative work are now stored in the performedSeries item.
            // This element has to be inserted in the parent sequence unless this is done already
            if (null == performedSeriesArray)
            {
                // With no performed series sequence in the cache yet, a one-element sequence
                // holding the new element is created.
                IDataObject[] series = new IDataObject[1];
                series[0] = performedSeries;
                ((IDataObjectWriteAccess)mppsCacheData).SetDataObject(DataItemTags.DICOM_PERFORMED_SERIES_SEQUENCE, 20, 17, series);
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Added new PERFORMED_SERIES_SEQUENCE " +  DAIUtil.GetDataObjectArrayValue(mppsCacheData, DataItemTags.DICOM_PERFORMED_SERIES_SEQUENCE));
            }
            else if (needNewPerformedSeries)
            {
                // A new element for a series not yet cached is appended after the existing ones,
                // which keep their order.
                IDataObject[] psmDataObjs = new IDataObject[performedSeriesArray.Length + 1];
                performedSeriesArray.CopyTo(psmDataObjs, 0);
                psmDataObjs[performedSeriesArray.Length] = performedSeries;
                ((IDataObjectWriteAccess)mppsCacheData).SetDataObject(DataItemTags.DICOM_PERFORMED_SERIES_SEQUENCE, 20, 17, psmDataObjs);
                if (LogEvent.mppsAccumulator.isOn)
                    Log.LogInfo(LogEvent.mppsAccumulator, "Extended PERFORMED_SERIES_SEQUENCE");
            }
            else if (LogEvent.mppsAccumulator.isOn)
                Log.LogInfo(LogEvent.mppsAccumulator, "Updated element of PERFORMED_SERIES_SEQUENCE");
        }

        /// <summary>
        /// Takes the SOP instance UID from the first item of the sequence under tag 0x00081111 in
        /// the examination's MPPS source; a missing source or an empty or missing sequence fails
        /// the execution with code 5.
        /// </summary>
        private String GetSopInstanceUid(IPersistentDataObject examination)
        {
            IDataObject mppsSourceData = GetMPPSSourceData(examination);
            String sopInstanceUID = null;

            if (null != mppsSourceData)
            {
                IDataObject[] sourceArray = DAIUtil.GetDataObjectArrayValue(mppsSourceData, 0x00081111u);
                if ((null != sourceArray) && (sourceArray.Length > 0))
                {
                    IDataObject referencedImageItem = sourceArray[0];
                    sopInstanceUID = DAIUtil.GetStringValue(referencedImageItem, 0x00080018u);
                }
                else
                {
                    Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Source data containing MPPS attributes is not present");
                    FailExecution(5);
                }
            }
            else
            {
                Log.LogNonRecoverableError(LogEvent.mppsAccumulator, "Source data containing MPPS attributes is not present");
                FailExecution(5);
            }
            // Returns null when the execution was failed, and also when the first item has no UID
            // at tag 0x00080018.
            return sopInstanceUID;
        }

        /// <summary>
        /// The cache repository is kept in a field as well, because UpdateMppsObject uses it as a
        /// factory for new PerformedSeries and Reference objects.
        /// </summary>
        private void InitializeRepositories()
        {
            mppsCacheRepository = MppsFileRepository.SetupCacheRepository(mppsCacheDir);
            mppsCacheConnection = mppsCacheRepository.ConnectToRepository();

            IDataRepositoryFactory df = Factory.DataRepositoryFactory;
            // The modality repository is created by id through the shared repository factory, and
            // only its connection is kept.
            IDataRepository newRepository = df.CreateDataRepository(modalityRepId);
            modalityConnection = newRepository.ConnectToRepository();
        }

        /// <summary>
        /// Picks the object that carries the MPPS attributes: an open MPPS under the examination's
        /// first PPSSeries child or, when there are no PPSSeries children, the examination itself.
        /// </summary>
        private IPersistentDataObject GetMPPSSourceData(IPersistentDataObject examination)
        {
            IPersistentDataObject mppsSourceData = null;
            // Only the first PPSSeries child is searched; further ones are ignored.
            IList ppSeriesReps = examination.GetChildrenOfType("PPSSeries");

            if ((null != ppSeriesReps) && (ppSeriesReps.Count > 0))
            {
                // Searching for the MPPS Object to determine the Procedure Ingest Status to update
                IList mppsReps = ((IHierarchicalDataObject)ppSeriesReps[0]).GetChildrenOfType("MPPS");

                // Returns the first MPPS child whose status is neither COMPLETED nor DISCONTINUED,
                // compared without regard to case; when every child is finished the result stays
                // null and GetSopInstanceUid fails the execution.
                foreach (IPersistentDataObject mppsRep in mppsReps)
                {
                    String mppsStatus = DAIUtil.GetStringValue(mppsRep, 0x00400252u);
                    // String.Compare orders null before any non-null string, so an MPPS with no
                    // status gives a non-zero result for both checks and is taken as open.
                    if ((String.Compare(mppsStatus, "COMPLETED", true, CultureInfo.InvariantCulture) != 0)
                        && (String.Compare(mppsStatus, "DISCONTINUED", true, CultureInfo.InvariantCulture) != 0))
                    {
                        mppsSourceData = mppsRep;
                        break;
                    }

                }
            }
            else
            {
                // A null child list also lands here, so an examination without PPSSeries children
                // serves as its own MPPS source.
                mppsSourceData = examination;
            }

            return mppsSourceData;
        }
    }
}
