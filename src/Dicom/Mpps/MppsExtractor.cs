/*
 * Builds MPPS data objects for an exam: one for the create step and one for the final set step.
 * Each is a new persistent object whose attribute layout comes from the MPPS dictionary, filled
 * from the exam object or from supplied source data. Init must run first to supply the source and
 * cache connections and the dictionary read from the cache connection. Both extract methods share
 * CopyMPPSData, which requires a referenced procedure step sequence in the source. ExtractInitial
 * also fills from the exam's parent and grandparent and builds the scheduled step sequence from
 * the request items.
 */
using System;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps
{
    public class MppsExtractor : IMppsExtract
    {
        /// <summary>
        /// Object Adapter.
        /// </summary>
        private Broker dicomBroker = Broker.GetBroker("MPPS_FILE");

        /// <summary>
        /// Exam objects are read from this connection by roid through its IDataAccess view. It is
        /// set only by Init.
        /// </summary>
        private IDataRepositoryConnection sourceConnection;
        /// <summary>
        /// Init reads the MPPS dictionary from this connection, and ExtractInitial refuses to run
        /// while it is null.
        /// </summary>
        private IDataRepositoryConnection mppsCacheConnection;

        /// <summary>
        /// MPPS DICOM Dictionary.
        /// </summary>
        protected internal IDataDictionary mppsDictionary;


        /// <summary>
        /// Initialises the class.
        /// </summary>
        /// <param name="srcConnection">
        /// event information source.
        /// </param>
        /// <param name="tgtConnection">
        /// event information target.
        /// </param>
        public virtual void Init(IDataRepositoryConnection srcConnection, IDataRepositoryConnection tgtConnection)
        {
            this.sourceConnection = srcConnection;
            this.mppsCacheConnection = tgtConnection;
            // The cast throws InvalidCastException if the target connection does not implement
            // IGetDataDictionary. The dictionary is later passed to every object this class
            // creates.
            this.mppsDictionary = ((IGetDataDictionary)tgtConnection).Dictionary;
        }


        /// <summary>
        /// Extracts initial MPPS data for an exam with a specified roid.
        /// </summary>
        /// <param name="examRoid">
        /// the roid.
        /// </param>
        /// <param name="mppsSourceData">
        /// source data.
        /// </param>
        /// <returns>
        /// Initial MPPS data.
        /// </returns>
        /// <exception cref="FailException">
        /// when MPPS Extractor not initialised.
        /// </exception>
        public virtual IPersistentDataObject ExtractInitial(string examRoid, IPersistentDataObject mppsSourceData)
        {
            string msg;

            // The guard checks only the two connections. The error is logged as non-recoverable
            // before the FailException is thrown.
            if (null == sourceConnection || null == mppsCacheConnection)
            {
                msg = "MppsExtractor not initialised";
                Log.LogNonRecoverableError(LogEvent.mppsExtractor, msg);
                throw new FailException(msg);
            }

            // The broker creates the result, which is then initialised against the "MppsCreate"
            // type of the MPPS dictionary.
            IPersistentDataObject mppsResult = (IPersistentDataObject)this.dicomBroker.CreateInstance("IPersistentDataObject");
            ((IPkgDataObject)mppsResult).Init("MppsCreate", this.mppsDictionary);

            IHierarchicalDataObject examObject = ((IDataAccess)sourceConnection).AccessObject(examRoid);
            // Supplied source data takes precedence over the exam object. The exam object is still
            // fetched, because its parent and grandparent are used below.
            IDataObject source = (null == mppsSourceData) ? (IDataObject)examObject : mppsSourceData;

            // If the source has no referenced procedure step sequence, CopyMPPSData throws
            // NotPresentException here, before any other filling.
            this.CopyMPPSData(source, mppsResult);

            bool filterUnknownTags = false;
            int filterDepth = 0;
            // The exam's parent is the filter source for the top-level result and for every
            // scheduled step item. Its own parent is used near the end.
            IHierarchicalDataObject filterObject = examObject.Parent;
            DataObjectUtil.FilterObject(mppsResult, filterObject, filterUnknownTags, filterDepth, this.dicomBroker);

            // MPPS_InformationEntity
            uint ieTag = 0x00400270;
            // MPPS_Relationship
            int numItems = 1;

            // Holds the items for the sequence at ieTag. The array is sized from the request list,
            // or has one item when the source has none.
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] mppsRelationshipStepObjects = null;

            Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] requestList = DAIUtil.GetDataObjectArrayValue(source, 0x00400275); //source.reqAttsSeq

            if (null != requestList)
            {
                // Checking isOn first means the message string is built only when the event is
                // enabled.
                if (LogEvent.mppsExtractor.isOn)
                {
                    Log.LogInfo(LogEvent.mppsExtractor, "RequestExcerpt Sequence " + requestList);
                }

                // Example: three request items give three ScheduledStepAttributes objects. Each is
                // filtered first from the exam's parent at depth 1, then from its own request item
                // at depth 0.
                numItems = requestList.Length;
                mppsRelationshipStepObjects = new Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[numItems];
                string[] accessNumbers = new string[numItems];

                for (int i = 0; i < numItems; i++)
                {
                    Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject newObject =
                        DataItemsFactoryUtil.CreateDataObject("ScheduledStepAttributes", this.mppsDictionary, this.dicomBroker);

                    Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject requestDO = requestList[i];


                    // Copy Request Attributes from Patient/Study
                    DataObjectUtil.FilterObject(newObject, filterObject, false, 1, this.dicomBroker);


                    // Copy Nested Request Attributes from Excerpt
                    DataObjectUtil.FilterObject(newObject, requestDO, false, filterDepth, this.dicomBroker);

                    if (LogEvent.mppsExtractor.isOn)
                    {
                        Log.LogInfo(LogEvent.mppsExtractor, "Composed " + newObject);
                    }

                    mppsRelationshipStepObjects[i] = newObject;

                    accessNumbers[i] = DAIUtil.GetStringValue(requestDO, 0x00400009); //scheduledProcedureStepID
                }
            }
            else
            {
                // numItems is still 1 here, so the sequence holds a single item filled only from
                // the exam's parent.
                mppsRelationshipStepObjects = new Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[numItems];

                Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject newObject =
                                DataItemsFactoryUtil.CreateDataObject("ScheduledStepAttributes", this.mppsDictionary, this.dicomBroker);


                // Copy Request Attributes from Patient/Study
                DataObjectUtil.FilterObject(newObject, filterObject, false, 1, this.dicomBroker);
                mppsRelationshipStepObjects[0] = newObject;
            }

            ((IDataObjectWriteAccess)mppsResult).SetDataObject(ieTag, (int)Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DataRepresentation.DataObject, (int)DicomValueRepresentation.SQ, mppsRelationshipStepObjects);

            // The exam's grandparent is filtered into the result last, after the scheduled step
            // sequence has been attached.
            IHierarchicalDataObject workListItemObject = filterObject.Parent;
            DataObjectUtil.FilterObject(mppsResult, workListItemObject, filterUnknownTags, filterDepth, this.dicomBroker);

            if (LogEvent.mppsExtractor.isOn)
            {
                Log.LogInfo(LogEvent.mppsExtractor, "Extracted " + SystemConstants.eol + mppsResult);
            }
            return mppsResult;
        }


        /// <summary>
        /// Builds the final-step object with the same source choice and CopyMPPSData copy as
        /// ExtractInitial. It is initialised against "MppsSetFinal" and does no parent filtering or
        /// sequence building. Init must have run first, since sourceConnection and mppsDictionary
        /// are used without a null check.
        /// </summary>
        public virtual IPersistentDataObject ExtractFinal(string examRoid, IPersistentDataObject mppsSourceData)
        {
            IPersistentDataObject mppsResult = (IPersistentDataObject)this.dicomBroker.CreateInstance("IPersistentDataObject");
            ((IPkgDataObject)mppsResult).Init("MppsSetFinal", this.mppsDictionary);

            IHierarchicalDataObject examObject = ((IDataAccess)sourceConnection).AccessObject(examRoid);
            IDataObject source = (null == mppsSourceData) ? (IDataObject)examObject : mppsSourceData;
            this.CopyMPPSData(source, mppsResult);

            if (LogEvent.mppsExtractor.isOn)
            {
                Log.LogInfo(LogEvent.mppsExtractor, "Extracted " + SystemConstants.eol + mppsResult);
            }

            return mppsResult;
        }


        /// <summary>
        /// Copies one attribute as text: it reads the value as a string from the source and writes
        /// it to the destination as an IString under the same tag.
        /// </summary>
        private void CopyStringAttribute(IDataObject source, IDataObject destination, uint tag)
        {
            string value = DAIUtil.GetStringValue(source, tag);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)destination, tag, value);
        }


        /// <summary>
        /// Copies source attributes into the MPPS object in two passes. The whole source goes
        /// first, then the first item of its referenced procedure step sequence (0x00081111).
        /// </summary>
        private void CopyMPPSData(IDataObject mppsSourceData, IDataObject mppsData)
        {
            int filterDepth = 0;

            DataObjectUtil.FilterObject(mppsData, mppsSourceData, false, filterDepth, this.dicomBroker);

            // Referenced Performed Procedure Step Sequence
            IDataObject[] performedSeriesSequenceArray = DAIUtil.GetDataObjectArrayValue(mppsSourceData, 0x00081111);
            // A missing sequence makes both extract methods fail. An empty array would instead
            // fail at index 0 with IndexOutOfRangeException.
            if (null == performedSeriesSequenceArray)
            {
                throw new NotPresentException("NotPresent: " + Tag.ToString(0x00081111));
            }

            // Only the first item of the sequence is used, and any further items are ignored.
            IDataObject pss = performedSeriesSequenceArray[0];
            if (LogEvent.mppsExtractor.isOn)
                Log.LogInfo(LogEvent.mppsExtractor, pss.ToString());
            DataObjectUtil.FilterObject(mppsData, pss, false, filterDepth, this.dicomBroker);
        }




    }
}
