/*
 * Moves an MPPS object that arrives embedded in a stored series into the exam's PPSSeries, and
 * records that series' UID in the MPPS performed-series sequence. Initialize registers
 * OnSeriesDeAnnotated for Store operations on "Series" objects. The handler finds or creates the
 * first PPSSeries under the series' parent exam. It then either extends a matching MPPS child,
 * matched by performed procedure step ID, or stores a new MPPS copy under that PPSSeries. Finally
 * it strips the embedded attribute and saves the series. All object creation and storage goes
 * through the sender connection passed to the handler, and failures are logged rather than thrown.
 */
using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps
{
    public class MPPSImportProcessor
        : IConnectionPlugin, IDisposable
    {
        /// <summary>
        /// Attribute tags used as keys for every DAIUtil and DAIUpdateUtil read and write in this
        /// class; the values stay as they are.
        /// </summary>
        private const uint EmbeddedMppsTag = 268505114u;
        private const uint SeriesInstanceUidTag = 2097166u;
        private const uint SeriesNumberTag = 2097169u;
        private const uint PerformedProcedureStepIdTag = 4194899u;
        private const uint PerformedSeriesSequenceTag = 4195136u;
        private const uint UserTypeTag = 536940654u;

        /// <summary>
        /// Set in Initialize and used there only to register the event handler; the handler works
        /// through its sender argument instead.
        /// </summary>
        private IDataRepositoryConnection repConnection;

        #region IConnectionPlugin Members

        public void Consolidate()
        {
        }

        public void Initialize(
            string repositoryId,
            IDataRepository repository,
            IDataRepositoryConnection connection,
            string connectionContext)
        {
            repConnection = connection;
            // If the connection does not expose IDataRepositoryConnectionEvents, no handler is
            // registered and the plugin never acts.
            IDataRepositoryConnectionEvents repositoryConnection = repConnection as IDataRepositoryConnectionEvents;
            if (repositoryConnection != null)
            {
                repositoryConnection.AddEventHandler("Series", Operation.Store, OnSeriesDeAnnotated);
            }
        }

        /// <summary>
        /// Called after a Series store; a series without embedded MPPS data is left untouched and
        /// is not saved again.
        /// </summary>
        private void OnSeriesDeAnnotated(IDataRepositoryConnection sender, Operation operation, IDataObject seriesObject)
        {
            uint ebDataObjAttrId = EmbeddedMppsTag;
            IDataObject[] embeddedMPPS = DAIUtil.GetDataObjectArrayValue(seriesObject, ebDataObjAttrId);            
            if (embeddedMPPS != null && embeddedMPPS.Length > 0)
            {
                try
                {
                    // Only the first embedded MPPS is processed; any further entries are discarded
                    // when the whole attribute is removed at the end.
                    IDataObject mpps = embeddedMPPS[0];
                    // Assumes the series is hierarchical and its parent is the exam; a failed cast
                    // lands in the catch below and is only logged.
                    IHierarchicalDataObject examDataObject = ((IHierarchicalDataObject)seriesObject).Parent;

                    IList ppsSeriesDataList = examDataObject.GetChildrenOfType("PPSSeries");
                    IPersistentDataObject mppsParentPPSSeries = null;
                    if (ppsSeriesDataList != null && ppsSeriesDataList.Count > 0)
                    {
                        // When several PPSSeries children exist, only the first is used as the
                        // home for MPPS objects.
                        mppsParentPPSSeries = (IPersistentDataObject)ppsSeriesDataList[0];
                    }

                    if (mppsParentPPSSeries == null)
                    {
                        // An exam with no PPSSeries gets one created and stored, so
                        // mppsParentPPSSeries is non-null from here on unless storing fails.
                        CreatePPSSeries(sender, (IPersistentDataObject)examDataObject, out mppsParentPPSSeries);
                    }

                    string seriesInstanceUID = DAIUtil.GetStringValue(seriesObject, SeriesInstanceUidTag);

                    // Every child of the PPSSeries is treated as an MPPS and compared by performed
                    // procedure step ID.
                    IList mppsList = ((IHierarchicalDataObject)mppsParentPPSSeries).Children;
                    bool performedSeriesAlreadyExists = false;
                    string mppsUID = DAIUtil.GetStringValue(mpps, PerformedProcedureStepIdTag);

                    if (mppsList != null && mppsList.Count > 0)
                    {
                        foreach (IDataObject mppsFromList in mppsList)
                        {
                            string mppsUIDFromList = DAIUtil.GetStringValue(mppsFromList, PerformedProcedureStepIdTag);
                            // Case-insensitive match; string.Compare returns 0 for two nulls, so
                            // an MPPS with no ID matches the first child that also has none.
                            if (string.Compare(mppsUIDFromList, mppsUID,
                                               StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                performedSeriesAlreadyExists = true;
                                IDataObject[] performedSeriesDOArray =
                                    DAIUtil.GetDataObjectArrayValue(mppsFromList, PerformedSeriesSequenceTag);
                                // needToAdd ends true only if no entry matches. Example: entries
                                // [A, B] and series B gives true after A, then false with a break
                                // on B; series C leaves it true.
                                bool needToAdd = false;

                                if (performedSeriesDOArray != null && performedSeriesDOArray.Length > 0)
                                {
                                    foreach (IDataObject performedSeriesDO in performedSeriesDOArray)
                                    {
                                        string performedSUIDFromList = DAIUtil.GetStringValue(performedSeriesDO, SeriesInstanceUidTag);
                                        if (
                                            string.Compare(performedSUIDFromList, seriesInstanceUID,
                                                           StringComparison.InvariantCultureIgnoreCase) == 0)
                                        {
                                            needToAdd = false;
                                            break;
                                        }
                                        needToAdd = true;
                                    }
                                }
                                else
                                {
                                    //if there are no performedSeries then create a new Performed series
                                    IDataObject performedSeries = CreatePerformedSeriesObject(sender, seriesInstanceUID);
                                    // This new PerformedSeries carries the current series UID, so
                                    // the current series is recorded for this step.
                                    DAIUtil.SetDataObjectArrayValue(mppsFromList, PerformedSeriesSequenceTag,
                                        new IDataObject[] { performedSeries }
                                        );
                                    ((IPersistentDataObject)mppsFromList).Save();
                                }

                                if (needToAdd)
                                {
                                    // The new entry is appended to the existing sequence rather
                                    // than replacing it, and the MPPS is saved at once.
                                    IDataObject performedSeries = CreatePerformedSeriesObject(sender, seriesInstanceUID);

                                    DAIUpdateUtil.ExtendDORLELIODataObjectArrayValue(
                                        mppsFromList,
                                        PerformedSeriesSequenceTag,
                                        new IDataObject[] { performedSeries });
                                    ((IPersistentDataObject)mppsFromList).Save();
                                }

                                // Only the first MPPS with a matching ID is updated; later
                                // duplicates are not examined.
                                break;
                            }
                        }
                    }

                    //if none of the MPPS in the PPS Series Object[0] match with the recieved MPPS
                    if (!performedSeriesAlreadyExists)
                    {
                        // No matching MPPS exists, so the received MPPS gets a one-entry sequence
                        // for this series before its attributes are moved into a fresh "MPPS"
                        // object stored under the PPSSeries.
                        IDataObject performedSeries = CreatePerformedSeriesObject(sender, seriesInstanceUID);
                        DAIUtil.SetDataObjectArrayValue(mpps, PerformedSeriesSequenceTag,
                                                     new IDataObject[] { performedSeries });
                        IDataObject mppsObjForExamPPS = sender.CreateDataObject("MPPS");
                        DAIUpdateUtil.MoveAllAttributes(mpps, mppsObjForExamPPS, false);
                        IPersistentDataObject mppsObjStored = null;
                        sender.StoreObject(mppsObjForExamPPS, mppsParentPPSSeries, out mppsObjStored);
                    }

                    //remove the embedded mpps attribute from the seriesObject
                    DAIUpdateUtil.RemoveDataAttribute(seriesObject, ebDataObjAttrId);
                    ((IPersistentDataObject)seriesObject).Save();
                }                
                catch(Exception error)
                {
                    // The exception is swallowed, so the series store itself is not failed by this
                    // handler; if the failure came before the removal step, the series keeps its
                    // embedded MPPS attribute.
                    Private.Base.Utilities.Logging.Log.LogFailed(
                        LogEvent.mppsImportProcessor,
                        "Error in saving MPPS object for type "
                            + seriesObject.Type + " with " + error.GetType().ToString() + " exception.",
                        error);
                }
            }
        }

        /// <summary>
        /// Creates a new PPSSeries using the Exam data object
        /// </summary>
        /// <param name="examDataObject">Cache Data Object Tree</param>
        /// <param name="storedPPSSeries">The IDataObject created and stored in the DB</param>
        private void CreatePPSSeries(IDataRepositoryConnection repConn, IPersistentDataObject examDataObject, out IPersistentDataObject storedPPSSeries)
        {
            // The PPSSeries gets a newly generated UID, series number 1 and a user type of
            // "PPSSeries" before being stored as a child of the exam.
            IDataObject ppsSeries = repConn.CreateDataObject("PPSSeries");
            DAIUtil.SetStringValue(ppsSeries, SeriesInstanceUidTag, Private.Base.Utilities.DicomUIDGenerator.DicomUID);
            DAIUtil.SetInt32Value(ppsSeries, SeriesNumberTag, 1);
            DAIUtil.SetStringValue(ppsSeries, UserTypeTag, "PPSSeries");
            repConn.StoreObject(ppsSeries, examDataObject, out storedPPSSeries);
        }

        /// <summary>
        /// Returns an unstored object; callers attach it to an MPPS performed-series sequence and
        /// then save or store that MPPS.
        /// </summary>
        private IDataObject CreatePerformedSeriesObject(IDataRepositoryConnection repConn, string seriesInstanceUID)
        {
            IDataObject performedSeries = repConn.CreateDataObject("PerformedSeries");
            DAIUtil.SetStringValue(performedSeries, SeriesInstanceUidTag, seriesInstanceUID);
            return performedSeries;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
