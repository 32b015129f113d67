using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using System.IO;
using System.Timers;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    ///<summary>
    /// Provides an Implementation of a DICOM Media Administration.
    ///</summary>
    /// 
    [CLSCompliant(false)]
    public class DICOMMediaDataObjectManager : IDICOMMediaDataObjectManager
    {
        /// <summary>
        /// Initial capacity for the offset-keyed object caches; read once per process from
        /// configuration, with 3500 used when no value is configured.
        /// </summary>
        internal static readonly int InitTableSize = Wall.RootGetInt("DICOMMediaDataObjectManager", "offsetHashTableSize", 3500);
        /// <summary>
        /// The configured value is in seconds and is multiplied by 1000 because System.Timers.Timer
        /// takes milliseconds. With the default of 3, the DICOMDIR stream is closed after 3000 ms.
        /// </summary>
        private static readonly int dicomDirTimeOut = Wall.RootGetInt("DICOMMediaDataObjectManager", "DicomDirTimeOut", 3)*1000;
        /// <summary>
        /// A directory record whose in-use flag equals this value is skipped when offset lists are
        /// built.
        /// </summary>
        private const int RECORD_NOT_USED = 0;

        private DICOMMediaDataObjectAccessor accessor;
        private IDataDictionary dataDictionary;
        private System.Timers.Timer dicomDirTimer;
        private UIntKeyDictionary<object> offsetToInMemoryRecordTable = new UIntKeyDictionary<object>(InitTableSize);
        private UIntKeyDictionary<object> offsetToRecordTable = new UIntKeyDictionary<object>(InitTableSize);
        private UIntKeyDictionary<WeakReference> offsetToWeakRefTable = new UIntKeyDictionary<WeakReference>();
        private DICOMMediaReadWriteController readwriteController;
        private Hashtable duplicateROIDtoOffsetTable = new Hashtable();
        private IDICOMTransferSyntax transferSyntax;
        private IList recordsAdded;
        private Dictionary<string, int> roidToOffsetTable;
        private Dictionary<string, int> roidToAddIndexTable;
        private UIntKeyDictionary<IDICOMDirectoryRecordContainer> mrdrRecordTable;
        private UIntKeyDictionary<object> updatedOffsetToInMemoryRecordTable;
        private Object readWriteLock;
        private bool isObsolete;
        private bool allowIllegalDICOM = SystemConstants.AllowIllegalDICOM;
        private DICOMMediaAdministration mediaAdmin;
        private string repId;


        /// <summary>
        /// Construct DICOM Media Data Object Manager.
        /// </summary>
        /// <param name="controller">DICOM Media Read Write Controller.</param>
        /// <param name="administration">DICOM Media Administration.</param>
        /// <param name="dataDict">Data Dictionary.</param>
        /// <param name="readWriteLockObject">Object used for locking access to the database.</param>
        public DICOMMediaDataObjectManager(IDICOMController controller, DICOMMediaAdministration administration,
                                           IDataDictionary dataDict, Object readWriteLockObject)
        {
            if (readWriteLockObject == null || controller == null || administration == null)
            {
                throw new ArgumentException("Can not instantiate DICOMMediaDataObjectManager");
            }
            dataDictionary = dataDict;
            readwriteController = (DICOMMediaReadWriteController) controller;
            mediaAdmin = administration;
            roidToOffsetTable =
                new Dictionary<string, int>(6143, StringComparer.Ordinal);
            roidToAddIndexTable =
                new Dictionary<string, int>(10000, StringComparer.Ordinal);
            readWriteLock = readWriteLockObject;
            repId = DAIUtil.GetStringValue(readwriteController.ConfigurationData, 805376089u);
            mrdrRecordTable = new UIntKeyDictionary<IDICOMDirectoryRecordContainer>();
            string b = DAIUtil.GetStringValue(readwriteController.ConfigurationData,
                                              805377050u);
            allowIllegalDICOM = b != null && String.Compare(b, "TRUE", true, CultureInfo.InvariantCulture) == 0;
            dicomDirTimer = new System.Timers.Timer(dicomDirTimeOut);
            dicomDirTimer.Elapsed += DicomDirElapsed;
            dicomDirTimer.Enabled = true;
        }

        /// <summary>
        /// Get the DataObject at the given offset in the DICOMDIR. DataObjects are not found on
        ///the basis of ROIDs. New DataObjects that have been added to the Media Administration are
        ///not found by this method.  Only DataObjects that were part of the administration
        ///at the time it was constructed will be found by this method.
        ///<param name="offset">The offset in the DICOMDIR to find this item.</param>
        ///@return DataObject or null if none is found.
        /// </summary>
        public virtual IDataObject GetObject(int offset)
        {
            CheckObsolete();
            // Lookup order is lifelong cache, then timed cache, then weak reference, then the
            // DICOMDIR itself. An object found in the timed cache is moved to a weak reference, so
            // it stays only while someone else still holds it.
            object item = offsetToInMemoryRecordTable[offset];
            if (item == null)
            {
                item = offsetToRecordTable[offset];
                if (item == null)
                {
                    WeakReference weakRef = offsetToWeakRefTable[offset];
                    if (weakRef == null)
                    {
                        item = RetrieveObject(offset);
                        MakeWeakReference(offset, item);
                    }
                    else if (weakRef.Target == null)
                    {
                        item = RetrieveObject(offset);
                        weakRef.Target = item;
                    }
                    else
                    {
                        item = weakRef.Target;
                    }
                }
                else
                {
                    // The strong reference is dropped here so a record is held strongly only until
                    // its first read. After that, only the weak reference keeps it reachable.
                    offsetToRecordTable.Remove(offset);
                    MakeWeakReference(offset, item);
                }
            }
            return ((IDataObject) item);
        }

        /// <summary>
        ///  Get the DICOMMediaHierarchicalDataObject at the given offset in the DICOMDIR. 
        /// </summary>
        /// <param name="offset">The offset in the DICOMDIR to find this item.</param>
        /// <param name="parent">The parent of this item.</param>
        /// <param name="lifelongRetention">A flag indicating whether or not the
        /// lifetime of the newly found DataObject should be the same as the manager.</param>
        ///@return DataObject or null if none is found.
        public virtual IDICOMMediaHierarchicalDataObject GetObject(int offset, IDICOMMediaHierarchicalDataObject parent,
                                                                   bool lifelongRetention)
        {
            object item = GetObject(offset);
            // Objects already converted to hierarchical objects are returned unchanged. Only raw
            // records go through conversion and UID repair.
            if (item != null && !(item is IDICOMMediaHierarchicalDataObject))
            {
                item = ConvertAndRepairDataObject(parent, (IDataObject) item);
                if (!lifelongRetention)
                {
                    // A non-retained converted object replaces the raw record as the weak
                    // reference target, so later reads at this offset return the converted form.
                    WeakReference weakRef = offsetToWeakRefTable[offset];
                    if (weakRef == null)
                    {
                        MakeWeakReference(offset, item);
                    }
                    else
                    {
                        weakRef.Target = item;
                    }
                }
                else
                {
                    // This branch is taken only when lifelongRetention is true, so the converted
                    // object always goes into the lifelong cache here.
                    RetainObjectReference(lifelongRetention, offset, item);
                }
            }
            return ((IDICOMMediaHierarchicalDataObject) item);
        }

        /// <summary>
        /// Get the data object, which has been added to the media administration, but has not yet saved to media, provided that the
        /// data object has the given ROID.
        /// </summary>
        /// <param name="roid">The root identif of the data object to search for.</param>
        /// <returns>The data object if found, null otherwise. </returns>
        public virtual IDataObject GetObject(string roid)
        {
            CheckObsolete();
            // Records already written to media are looked up by offset first; pending records are
            // looked up by add index. A ROID present in both tables resolves to the written
            // record.
            if (roidToOffsetTable.ContainsKey(roid))
            {
                return GetObject(roidToOffsetTable[roid]);
            }

            if (roidToAddIndexTable.ContainsKey(roid))
            {
                int addIndex = roidToAddIndexTable[roid];
                return GetAddedObject(addIndex);
            }
            return null;
        }

        /// <summary>
        /// Gets a data object that has been added to this media administration.  The object must have an
        /// OrderedCollection as its parent.
        /// </summary>
        /// <param name="index">The index into the List of added objects to
        /// the Ordered collection.</param>
        /// <returns>DataObject that has been added or null if it can not be found.</returns>
        public virtual IDataObject GetAddedObject(int index)
        {
            CheckObsolete();
            // An out-of-range index, or a call before anything was added, throws rather than
            // returning null.
            return ((IDataObject) recordsAdded[index]);
        }

        /// <summary>
        /// Set the Transfer Syntax. Used to decode the directory records.
        /// <para>
        /// DICOM Only
        ///
        /// </para>
        /// </summary>
        public virtual IDICOMTransferSyntax TransferSyntax
        {
            set { transferSyntax = value; }
        }

        /// <summary>
        /// Gets Administration.
        /// </summary>
        public virtual DICOMMediaAdministration Administration
        {
            get { return mediaAdmin; }
        }
		
        /// <summary>
        /// Set flag to indicate that this Media Administration has been replaced by another instance.
        /// </summary>
        public virtual void MakeObsolete()
        {
            // The flag is set before cleanup so that a concurrent call fails in CheckObsolete
            // instead of using tables that are about to be nulled.
            isObsolete = true;
            try
            {
                try
                {
                    // repId is re-read here because the controller is released below and the
                    // messages in CheckObsolete still need it.
                    repId = DAIUtil.GetStringValue(readwriteController.ConfigurationData, 805376089u);
                    readwriteController.CloseDICOMDIRStream();
                    // The caches are nulled rather than cleared. Any method that skips
                    // CheckObsolete will fail with a null reference after this point.
                    offsetToWeakRefTable = null;
                    offsetToRecordTable = null;
                    offsetToInMemoryRecordTable = null;
                    readwriteController = null;
                    // The handler is detached before disposal so a tick already queued cannot
                    // close a stream on a controller that is gone.
                    dicomDirTimer.Elapsed -= DicomDirElapsed;
                    dicomDirTimer.Dispose();
                    dicomDirTimer = null;
                    ResetAccessor();
                    string message = "Media Administration is obsolete. Close all connections to DICOMDIR for " + repId +
                                     " and try again.";
                    Log.LogInfo(LogEvent.dicomdir, message);
                }
                catch (IOException e)
                {
                    throw new FailException("Exception while trying to close DICOMDIR stream", e);
                }
            }
            finally
            {
                // This runs on every path, so the controller is released even when closing the
                // stream throws.
                readwriteController = null;
            }
        }

        /// <summary>
        /// Get if this DataObjectManager is obsolete.
        /// </summary>
        public virtual bool Obsolete
        {
            get { return isObsolete; }
        }

        /// <summary>
        /// Gets  DataObject Manager.
        /// <para>
        /// DAI Framework only.
        /// </para>
        /// </summary>
        public virtual DICOMMediaDataObjectManager RenewManager()
        {
            // When obsolete, the current manager is taken from the administration, which holds the
            // replacement instance.
            if (!isObsolete)
            {
                return this;
            }
            return mediaAdmin.DataObjectManager;
        }

        /// <summary>
        /// Gets the DataObject with ROID matching the given string. The DataObject must also be a DICOMMediaDataObject.
        /// If no DataObject with matching ROID can be found, null will be returned.
        /// <para>
        /// DAI Framework only.
        /// </para>
        /// </summary>
        public virtual IPersistentDataObject AccessObject(string roid)
        {
            return mediaAdmin.AccessObject(roid);
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the idle period elapses. It closes the DICOMDIR
        /// file so the file is not held open between accesses. The next read reopens it through
        /// InitAccessor.
        /// </summary>
        public void DicomDirElapsed(object source, ElapsedEventArgs e)
        {
            // The shared lock keeps the stream from being closed in the middle of a read.
            lock (readWriteLock)
            {
                // The controller is null once the manager is obsolete or has released its
                // resources; a late tick then does nothing.
                if (readwriteController != null)
                {
                    readwriteController.CloseDICOMDIRStream();
                    ResetAccessor();
                }
            }
        }

        // Package methods

        /// <summary>
        /// Get the value of the given attribute of the DataObject associated with
        ///the given element.  This method is intended to be used for the retrieval of
        ///Directory Record Sequence items and DICMAND sequence offset values.
        ///<param name="dataObject">The DataObject whose attribute is to be retrieved.</param>
        ///<param name="tag">The tag of the DICMAND or Directory Record Sequence.</param>
        ///@return 0 if the value can not be found or the value for
        ///the given attribute.
        /// </summary>
        internal static int GetOffset(IDataObject dataObject, uint tag)
        {
            int value = 0;
            bool isFound = false;
            // This has a size of 32 bits
            uint directoryRecordSequenceValue = DAIUtil.GetUInt32Value(dataObject, tag, ref isFound);
            if (isFound)
            {
                // The unsigned 32-bit value is cast to int, so values above int.MaxValue become
                // negative. An absent attribute gives 0, so 0 cannot be told apart from a missing
                // value.
                value = (int) directoryRecordSequenceValue;
            }
            return value;
        }

        /// <summary>
        /// Gets the string related to the given element of the given
        /// data set.  This assumes that the string is single valued.
        /// </summary>
        /// <param name="dataObject">The DataObject to search.</param>
        /// <param name="tag">The tag of the attribute to find the string contents for.</param>
        /// <returns>A String or null if the element is not present
        /// in the DataObject.</returns>
        internal static string GetString(IDataObject dataObject, uint tag)
        {
            return DAIUtil.GetStringValue(dataObject, tag);
        }

        // Private methods

        /// <summary>
        /// Initialize accessor.
        /// </summary>
        private void InitAccessor()
        {
            lock (readWriteLock)
            {
                try
                {
                    // The stream is fetched before the obsolete check and inside the lock, so the
                    // accessor always gets the stream that is current under the lock.
                    IRandomAccessByteInputStream stream = (IRandomAccessByteInputStream)readwriteController.DICOMDIRStream;
                    CheckObsolete();
                    if (accessor == null)
                    {
                        // The accessor is created once and reused. Each call only points it at the
                        // current stream, which the idle timer may have closed and reset to null.
                        accessor = new DICOMMediaDataObjectAccessor(stream, dataDictionary, transferSyntax, readWriteLock);
                    }
                    accessor.RefreshStream(stream);
                }
                catch (IOException e)
                {
                    throw new FailException("initAccessor", e);
                }
            }
        }

        /// <summary>
        /// Reset the accessor's stream to null. 
        /// </summary>
        private void ResetAccessor()
        {
            if (accessor != null)
            {
                // Only the stream reference is cleared; the accessor object is kept so it can be
                // refreshed later.
                accessor.RefreshStream(null);
            }
        }

        /// <summary>
        /// Make sure that all the in-memory painters for the given collection are retained between timeouts.
        /// </summary>
        /// <param name="lazyCollection">The lazy Collection.</param>
        private void RetainParentInMemory(DICOMMediaLazyOrderedCollection lazyCollection)
        {
            // Walks from the collection's owner up to the root and pins every ancestor in the
            // lifelong cache. Pending additions and removals live in those ancestors' collections,
            // so they must not be evicted before the directory is written.
            IDICOMMediaHierarchicalDataObject parent = lazyCollection.Parent;
            // If parent is null then there is nothing to do.
            if (parent != null)
            {
                DICOMDataObject mrdr = (DICOMDataObject) parent.DirectoryRecord;
                // If mrdr is null then there is nothing to do.
                if (mrdr != null)
                {
                    int offset = mrdr.OffsetInStream;
                    // Records created in memory have a negative offset and nothing to pin. The
                    // walk still continues to the grandparent.
                    if (offset >= 0)
                    {
                        offsetToInMemoryRecordTable[offset] = parent;
                        // Removing the timed entry keeps an offset in only one of the two strong
                        // caches.
                        offsetToRecordTable.Remove(offset);
                    }
                }
                IHierarchicalDataObject grandParent = ((IHierarchicalDataObject) parent).Parent;
                if (grandParent != null)
                {
                    // The cast assumes every ancestor's children collection is a
                    // DICOMMediaLazyOrderedCollection.
                    DICOMMediaLazyOrderedCollection grandParentCollection = (DICOMMediaLazyOrderedCollection) grandParent.Children;
                    RetainParentInMemory(grandParentCollection);
                }
            }
        }

        /// <summary>
        ///  Actually retrieve the object from the DICOMDIR if the in-memory lookup table has expired and has nothing.
        /// </summary>
        /// <param name="offset">The offset in the DICOMDIR to find this item.</param>
        /// <returns>The object or null if there is nothing at the offset.</returns>
        private IDataObject RetrieveObject(int offset)
        {
            IDataObject result = null;
            // The idle timer is paused for the read so the stream is not closed mid-decode. It is
            // re-enabled after the lock is released, which restarts the idle period.
            dicomDirTimer.Enabled = false;
            lock (readWriteLock)
            {
                InitAccessor();
                Statistics.CountDicomdirRecordDecode();
                // Returns null when nothing can be decoded at the offset, and callers treat that
                // as "no record".
                result = accessor.ReadOneObjectFromArray(offset);
            }
            dicomDirTimer.Enabled = true;
            return result;
        }

        /// <summary>
        /// Convert the data object into a data object that has the parent and repairs the DICOM.
        /// </summary>
        /// <param name="parent">The parent of the data object to convert.</param>
        /// <param name="dataObject">The data object to convert.</param>
        /// <returns>The converted data object.</returns>
        private IDataObject ConvertAndRepairDataObject(IDICOMMediaHierarchicalDataObject parent, IDataObject dataObject)
        {
            // A record without a Directory Record Type cannot be classified, so conversion fails
            // hard instead of producing an untyped object.
            string recordType = GetString(dataObject, DICOMMediaAdministrationData.DIRECTORY_RECORD_TYPE_TAG);
            if (recordType == null)
            {
                throw new FailException("No Directory Record Type in Directory Record");
            }
            LogRecordType(recordType, dataDictionary);
            try
            {
                // A missing required UID appears to callers as a FailException, not a
                // NotPresentException.
                VerifyUID(dataObject, recordType);
            }
            catch (NotPresentException e)
            {
                throw new FailException("UID violation, " + e.Message, e);
            }
            // Repair happens before conversion, so any attributes added to the raw record are
            // carried into the converted child.
            dataObject = ((IHierarchicalParent) parent).ConvertChild(dataObject);
            if (LogEvent.dicomDetails.isOn)
            {
                IList attributes = dataObject.Attributes;
                int numAttributes = 0;
                if (attributes != null)
                {
                    numAttributes = attributes.Count;
                }
                Log.LogInfo(LogEvent.dicomDetails,
                            "Record type '" + recordType + "', " + numAttributes + " attributes.");
            }
            return dataObject;
        }

        /// <summary>
        ///  Save an object type based on the time out system configuration. LifeLongRetention refers to a time out value of lifelong.
        /// </summary>
        /// <param name="lifelongRetention">The setting of lifeLongRetention.</param>
        /// <param name="offsetOfObject">The offset of the object in the DICOMDIR.</param>
        /// <param name="objectToRetain">The object to retain.</param>
        private void RetainObjectReference(bool lifelongRetention, int offsetOfObject, Object objectToRetain)
        {
            // Lifelong objects live in the in-memory table, which the idle timer never empties.
            // Other objects go to the timed table and are demoted to weak references on their
            // first read.
            if (lifelongRetention)
            {
                if (objectToRetain != null)
                {
                    offsetToInMemoryRecordTable[offsetOfObject] = objectToRetain;
                }
                else
                {
                    // Passing null with lifelong retention clears the slot. Without lifelong
                    // retention, null is ignored.
                    offsetToInMemoryRecordTable.Remove(offsetOfObject);
                }
            }
            else
            {
                if (objectToRetain != null)
                {
                    offsetToRecordTable[offsetOfObject] = objectToRetain;
                }
            }
        }

        /// <summary>
        /// This method creates a weak reference to the given data object and the offset value is the key.   
        /// </summary>
        /// <param name="offset">The offset of the object in the DICOMDIR.</param>
        /// <param name="dataObject">The object to keep a weak reference to.</param>
        private void MakeWeakReference(int offset, Object dataObject)
        {
            // An existing weak reference is never replaced. Callers that need a new target set
            // weakRef.Target directly.
            if (dataObject != null && !offsetToWeakRefTable.ContainsKey(offset))
            {
                offsetToWeakRefTable[offset] = new WeakReference(dataObject);
            }
        }

        /// <summary>
        /// Verify the UIDs associated with this dataset.  The DICOM media standard defines
        /// attributes that must be present based on the record type.
        /// </summary>
        /// <param name="recordEntry">The dicom data set representing a directory record entry.</param>
        ///<param name="recordType">The type of record entry.</param>
        private void VerifyUID(IDataObject recordEntry, string recordType)
        {
            // Record type comparisons are ordinal and case-sensitive, so the type strings must
            // match exactly.
            if (recordType.Equals("STUDY"))
            {
                // A STUDY record without a Study Instance UID is always repaired from the
                // attribute with tag 267537. If that attribute is also missing, a
                // NotPresentException is thrown unless illegal DICOM is allowed.
                if (RepairedUID(recordEntry, DICOMMediaAdministrationData.DICOM_STUDY_INSTANCE_UID_TAG,
                                267537u, true))
                {
                    if (LogEvent.dicomDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomDetails,
                                    "Added DICOM_STUDY_INSTANCE_UID to STUDY record.");
                    }
                }
            }
            else if (recordType.Equals("SERIES") || recordType.Equals("PATIENT"))
            {
            }
            else if (recordType.Equals("IMAGE") || recordType.Equals("PRESENTATION") ||
                     recordType.Equals("SR DOCUMENT") ||
                     recordType.Equals("KEY OBJECT DOC") ||
                     recordType.Equals("WAVEFORM") || recordType.Equals("RAW DATA") ||
                     recordType.Equals("ENCAP DOC") ||
                     recordType.Equals("RT DOSE") || recordType.Equals("RT PLAN") || recordType.Equals("RT STRUCTURE SET")
                     || recordType.Equals("RT TREAT RECORD") || recordType.Equals("SPECTROSCOPY") ||
                     recordType.Equals("REGISTRATION") ||
                     recordType.Equals("OVERLAY") || recordType.Equals("MODALITY LUT") ||
                     recordType.Equals("VOI LUT") ||
                     recordType.Equals("CURVE") || recordType.Equals("VISIT") || recordType.Equals("RESULTS") ||
                     recordType.Equals("INTERPRETATION") ||
                     recordType.Equals("STUDY COMPONENT") || recordType.Equals("FILM SESSION") ||
                     recordType.Equals("FILM BOX") ||
                     recordType.Equals("IMAGE BOX")
                )
            {
                // Record types with the Direct Directory Reference Tag
                bool mustRepair = recordType.Equals("IMAGE") || recordType.Equals("PRESENTATION") ||
                                  recordType.Equals("SR DOCUMENT") ||
                                  recordType.Equals("KEY OBJECT DOC") ||
                                  recordType.Equals("WAVEFORM") || recordType.Equals("ENCAP DOC") ||
                                  recordType.Equals("SPECTROSCOPY") ||
                                  recordType.Equals("RAW DATA") || recordType.Equals("RT DOSE") ||
                                  recordType.Equals("RT PLAN") || recordType.Equals("RT STRUCTURE SET")
                                  || recordType.Equals("RT TREAT RECORD") || recordType.Equals("REGISTRATION");
                // The SOP Class and Instance UIDs are copied from the referenced SOP attributes.
                // For record types outside mustRepair, a missing source is ignored. For the
                // others, it throws unless illegal DICOM is allowed.
                if (RepairedUID(recordEntry, DICOMMediaAdministrationData.DICOM_SOP_CLASS_UID_TAG,
                                DICOMMediaAdministrationData.DIRECT_DIRECTORY_REFERENCED_SOP_CLASS, mustRepair))
                {
                    if (LogEvent.dicomDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomDetails,
                                    "Added DICOM_SOP_CLASS_UID to '" + recordType + "' record.");
                    }
                }
                if (RepairedUID(recordEntry, DICOMMediaAdministrationData.DICOM_SOP_INSTANCE_UID_TAG,
                                DICOMMediaAdministrationData.DIRECT_DIRECTORY_REFERENCED_SOP_INSTANCE_UID,
                                mustRepair))
                {
                    if (LogEvent.dicomDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomDetails,
                                    "Added DICOM_SOP_INSTANCE_UID to '" + recordType + "' record.");
                    }
                }
            }
        }

        /// <summary>
        ///  Verify the UID, if it is present.  If it is not present, calculate it if it must be present.
        ///  </summary>
        ///  <param name="recordEntry">Data object which represents record entry.</param>
        ///  <param name="verifyTag">The tag of 
        ///The attribute to verify.</param>
        ///<param name="repairWithTag">The tag of the attribute to use to repair the attribute indicated by the verifyTag if it
        ///is not present.</param>
        ///<param name="mustRepair">If true repairement must happen or an exception is thrown.  If false any
        ///missing validation can not be repaired but the routine will not throw an exception.</param>
        ///<returns>True if a repairement to the data set was made.</returns>
        private bool RepairedUID(IDataObject recordEntry, uint verifyTag, uint repairWithTag, bool mustRepair)
        {
            // An attribute that is already present is never overwritten or validated, even if its
            // value differs from the source.
            if (!recordEntry.HasAttribute(verifyTag))
            {
                IDataAttributeValue attributeValue = DAIUtil.GetAttributeValue(recordEntry, repairWithTag);
                if (attributeValue == null)
                {
                    // The allowIllegalDICOM configuration flag turns a required-but-missing UID
                    // into a silent skip.
                    if (mustRepair && !allowIllegalDICOM)
                    {
                        throw new NotPresentException(
                            "Missing tag " + DAIDictionaryUtil.GetTagName(repairWithTag, dataDictionary));
                    }
                    else
                    {
                        return false;
                    }
                }
                // The copied attribute value is attached directly to the new attribute, keyed by
                // verifyTag.
                IDataAttribute newAttribute = new DICOMDataAttribute();
                ((IPkgDataAttribute) newAttribute).Init(verifyTag, dataDictionary);
                ((IDataAttributeModifyValue) newAttribute).Value = attributeValue;
                ((IDataObjectModify) recordEntry).AddAttribute(newAttribute);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Find an int in the given list of objects.
        /// </summary>
        /// <param name="searchList">The list of the objects.</param>
        /// <param name="val">The int being search for in the list.</param>
        /// <returns>The zero based index in the list of the int. -1 if not present.</returns>
        private int FindInList(List<int> searchList, int val)
        {
            // Linear search. Removal callers pass the result straight to RemoveAt, so -1 from an
            // absent value makes RemoveAt throw.
            for (int counter = 0; counter < searchList.Count; counter++)
            {
                if (searchList[counter] == val)
                {
                    return counter;
                }
            }
            return -1;
        }

        /// <summary>
        /// Fill the target list with the mapping of the offsets in the source list.
        /// </summary>
        /// <param name="sourceList">Source List of the offsets in the lazy collection to be
        /// adjusted.</param>
        /// <param name="targetList">The target list.</param>
        /// <param name="mapping">Mapping table that tells what the offsets have been changed to.
        /// </param>
        private void UpdateList(List<int> sourceList, List<int> targetList, UIntKeyDictionary<int> mapping)
        {
            if (sourceList == null)
            {
                return;
            }
            for (int counter = 0; counter < sourceList.Count; counter++)
            {
                // Offsets with no entry in the mapping are dropped from the target list. A record
                // left out of the rewritten DICOMDIR therefore disappears from the collection.
                int mapKey = sourceList[counter];
                int newOffset;
                bool isMapped = mapping.TryGetValue(mapKey, out newOffset);
                if (isMapped)
                {
                    targetList.Add(newOffset);
                }
            }
        }

        /// <summary>
        ///  Logs which record type is being converted.
        /// </summary>
        /// <param name="recordType">Record type.</param>
        /// <param name="dataDictionary">The data dictionary.</param>
        private void LogRecordType(string recordType, IDataDictionary dataDictionary)
        {
            // Only unusual types are logged: those other than PATIENT, STUDY, SERIES and IMAGE. A
            // type with no definition in the data dictionary is reported separately.
            if (LogEvent.dicomDetails.isOn)
            {
                if (!recordType.Equals("PATIENT") && !recordType.Equals("STUDY") && !recordType.Equals("SERIES") &&
                    !recordType.Equals("IMAGE"))
                {
                    if (dataDictionary.HasObjectTypeDefinition(recordType))
                    {
                        Log.LogInfo(LogEvent.dicomDetails, "DICOMDIR contains uncommon '" + recordType + "' record.");
                    }
                    else
                    {
                        Log.LogInfo(LogEvent.dicomDetails,
                                    "DICOMDIR record type '" + recordType + "' not found in Data Dictionary.");
                    }
                }
            }
        }

        /// <summary>
        /// Finish the adjustments to offset of the object trees.
        /// </summary>
        /// <param name="oldOffsetToNewOffsetTable">Mapping table between the old offsets and
        /// the new offsets.</param>
        private void FinishOffsetAdjustments(UIntKeyDictionary<int> oldOffsetToNewOffsetTable)
        {
            // Adjust lookup tables
            roidToAddIndexTable.Clear();
            // Add indices are valid only until the directory is written. After remapping, pending
            // records have real offsets, so both the list and its ROID index are reset together.
            if (recordsAdded != null)
            {
                recordsAdded.Clear(); 
            }
            // The remapped lifelong cache is built separately during AdjustOffsets so that new
            // keys cannot collide with old keys still being processed. It is swapped in only here.
            if (updatedOffsetToInMemoryRecordTable != null)
            {
                offsetToInMemoryRecordTable = updatedOffsetToInMemoryRecordTable;
                updatedOffsetToInMemoryRecordTable = null;
            }
            // Weak references are dropped wholesale, including any that AdjustOffsets stored under
            // new keys. Those records are read back from the rewritten DICOMDIR on demand.
            offsetToWeakRefTable.Clear();
            UIntKeyDictionary<IDICOMDirectoryRecordContainer> newTable = new UIntKeyDictionary<IDICOMDirectoryRecordContainer>();
            IEnumerator<KeyValuePair<uint, Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media.IDICOMDirectoryRecordContainer>> enumerator =
                mrdrRecordTable.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // MRDR containers whose old offset is absent from the mapping are dropped, as are
                // any whose offset is unmapped.
                int offset = (int)enumerator.Current.Key;
                IDICOMDirectoryRecordContainer mrdrContainer= enumerator.Current.Value;
                int newOffset;
                bool isMapped = oldOffsetToNewOffsetTable.TryGetValue(offset, out newOffset);
                if (isMapped)
                {
                    newTable[newOffset] = mrdrContainer;
                    // Reference counts restart at zero because the containers are re-associated
                    // with records at their new offsets.
                    mrdrContainer.RefRecordsWrittenCount = 0;
                }
            }
            mrdrRecordTable = newTable;
        }

        /// <summary>
        /// Make sure that this data object manager is not obsolete, if it is then throw an fail exception. This method is not synchronized since all this does it read a value
        /// and toss an exception.
        /// </summary>
        private void CheckObsolete()
        {
            // Reads the flag without a lock. A thread that races with MakeObsolete may pass this
            // check and then find nulled tables.
            if (isObsolete)
            {
                string message = "Media Administration is obsolete. Close all connections to DICOMDIR for " + repId +
                                 " and try again.";
                Log.LogInfo(LogEvent.dicomdir, message);
                throw new FailException(message);
            }
        }

        #region IDICOMMediaDataObjectManager Members

        public bool IsRoidPresent(string roid, int offset)
        {
            // Only offsets that were given a renamed ROID by GenerateNewRoid are listed here. The
            // original holder of the ROID is not listed.
            ArrayList duplicateOffsets = (ArrayList)duplicateROIDtoOffsetTable[roid];
            if ((duplicateOffsets != null) && (duplicateOffsets.Contains(offset)))
            {
                return true;
            }           
            return false;
        }
       
        /// <summary>
        /// Checks for duplicate roids and sets a new ROID
        /// QRSCP roids are not expected to be same as that of the other media's
        /// This is the patched code to gracefully handle trouble in paradise.(if any)
        /// </summary>
        /// <param name="dataObject">The data object whose ROID is replaced.</param>
        /// <returns>The new ROID.</returns>
        public string GenerateNewRoid(DICOMMediaHierarchicalDataObject dataObject)
        {
            string oldRoid = dataObject.ROID;
            // Duplicates are counted per original ROID, so successive renames get increasing
            // suffixes. Example: three duplicates of "R" become "R_1", "R_2" and "R_3".
            ArrayList duplicateOffsets = (ArrayList)duplicateROIDtoOffsetTable[oldRoid];
            string newRoid;
            if (duplicateOffsets == null)
            {
                duplicateOffsets = new ArrayList();
                newRoid = oldRoid + "_1";
            }
            else
            {
                newRoid = oldRoid + "_" + (duplicateOffsets.Count + 1);
            }            
            dataObject.ROID = newRoid;
            int offSet = dataObject.DirectoryRecordOffset;
            // The offset recorded is the renamed object's, which lets IsRoidPresent recognise it
            // later by original ROID plus offset.
            duplicateOffsets.Add(offSet);
            duplicateROIDtoOffsetTable[oldRoid] = duplicateOffsets;
            return newRoid;
        }

        #endregion

        #region ILazyOrderedCollectionUpdater Members

        public virtual bool AddObject(DICOMMediaLazyOrderedCollection lazyCollection, object addObject)
        {
            CheckObsolete();
            if (addObject == null)
            {
                return false;
            }
            // Each collection tracks its pending children as indices into the shared recordsAdded
            // list, not as offsets. Offsets do not exist until the directory is written.
            List<int> addKeys = lazyCollection.AddedObjectIndexList;
            if (addKeys == null)
            {
                addKeys = new List<int>();
                lazyCollection.AddedObjectIndexList = addKeys;
            }
            if (recordsAdded == null)
            {
                recordsAdded = new ArrayList();
            }
            recordsAdded.Add(addObject);
            // The add index equals the position in recordsAdded. Entries are never removed
            // individually, only cleared together in FinishOffsetAdjustments, so the index stays
            // valid until then.
            int addIndex = recordsAdded.Count - 1;
            addKeys.Add(addIndex);
            ((IDICOMMediaHierarchicalDataObject) addObject).AddIndex = addIndex;
            // Ancestors are pinned so the collection holding this pending change is not evicted
            // and lost before saving.
            RetainParentInMemory(lazyCollection);
            return true; // Return true if added object.
        }

        public virtual bool RemoveObject(DICOMMediaLazyOrderedCollection lazyCollection, object removeObject)
        {
            CheckObsolete();
            if (removeObject == null)
            {
                return false;
            }
            else
            {
                DICOMMediaHierarchicalDataObject removeDataObject =
                    (DICOMMediaHierarchicalDataObject) removeObject;
                int offsetKey = removeDataObject.DirectoryRecordOffset;
                // A positive offset means the record exists on media. Otherwise it is a pending
                // addition identified only by its add index.
                if (offsetKey > 0)
                {
                    List<int> offsetKeys = lazyCollection.OffsetList;
                    int offsetListKeyIndex = FindInList(offsetKeys, offsetKey);
                    // The object must be present in the collection's offset list. Otherwise
                    // FindInList returns -1 and RemoveAt throws.
                    offsetKeys.RemoveAt(offsetListKeyIndex);
                    RetainParentInMemory(lazyCollection);
                    // The cached object is dropped from whichever strong cache holds it. A weak
                    // reference to it may still remain.
                    if (offsetToInMemoryRecordTable.ContainsKey(offsetKey))
                    {
                        offsetToInMemoryRecordTable.Remove(offsetKey);
                    }
                    else if (offsetToRecordTable.ContainsKey(offsetKey))
                    {
                        offsetToRecordTable.Remove(offsetKey);
                    }
                    return true; // Return true if object actually removed.
                }
                else
                {
                    int addIndex = removeDataObject.AddIndex;
                    if (addIndex >= 0)
                    {
                        List<int> addedKeys = lazyCollection.AddedObjectIndexList;
                        int addIndexToAdded = FindInList(addedKeys, addIndex);
                        // Only the collection's index entry is removed. The object stays in
                        // recordsAdded, so other add indices keep their positions.
                        addedKeys.RemoveAt(addIndexToAdded);
                        return true; // Return true if object actually removed.
                    }
                    else
                    {
                        return false; // Object could not be removed.
                    }
                }
            }
        }

        #endregion

        #region IDataObjectManager Members

        // Package methods
		
        /// <summary>
        /// Init offset table.
        /// </summary>
        /// <param name="offsetList">List of offsets.</param>
        /// <param name="startOffset">Start offset.</param>
        /// <param name="lifelongRetention">Flag to indicate if refeences to objects should remain?</param>
        public virtual void InitOffsetList(List<int> offsetList, int startOffset, bool lifelongRetention)
        {
            CheckObsolete();
            // The whole sibling chain is read under one lock so the stream cannot change between
            // records.
            lock (readWriteLock)
            {
                if (offsetList == null)
                {
                    throw new FailException("Offset List can not be initialized as it is null");
                }
                // Decodes the first record while the timer is still running. The timer is then
                // paused for the rest of the chain and resumed at the end.
                DICOMDataObject mrdrRecord = (DICOMDataObject) RetrieveObject(startOffset);
                dicomDirTimer.Enabled = false;
                while (mrdrRecord != null)
                {
                    int offsetInDataSet = mrdrRecord.OffsetInStream;
                    int ReferencedOffset = 0;
                    bool isFound = false;
                    // The is type US.  It has a size of 16 is bits.
                    ushort referenceOffset = DAIUtil.GetUInt16Value(mrdrRecord,
                                                DICOMMediaAdministrationData.RECORD_IN_USE_FLAG_TAG, ref isFound);
                    if (isFound)
                    {
                        ReferencedOffset = referenceOffset;
                    }
                    // Records whose in-use flag is RECORD_NOT_USED are stepped over but still
                    // followed for the next offset. Only in-use records are cached and listed.
                    if (ReferencedOffset != RECORD_NOT_USED)
                    {
                        RetainObjectReference(lifelongRetention, offsetInDataSet, mrdrRecord);
                        offsetList.Add(offsetInDataSet);
                    }
                    int nextOffset = DAIUtil.GetIntegerValue(mrdrRecord, dataDictionary,
                                                             DICOMMediaAdministrationData.OFFSET_OF_NEXT_DIRECTORY_RECORD_TAG);
                    // A next offset of 0 or less ends the sibling chain.
                    if (nextOffset > 0)
                    {
                        Statistics.CountDicomdirRecordDecode();
                        // Calls the accessor directly rather than through RetrieveObject, because
                        // the lock is already held and the timer is already off.
                        mrdrRecord = (DICOMDataObject) accessor.ReadOneObjectFromArray(nextOffset);
                    }
                    else
                    {
                        mrdrRecord = null;
                    }
                }
                dicomDirTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Register a DataObject in the administration's DataObject Map.  This is done when DataObjects are added. This method assumes that
        /// all of the DataObjects of a higher level that are added before anything is added to them and that all the DataObjects on a lower
        /// level are added before each level is written out. Also, it assumes that all the makeEmpty methods of the defaultStudy,
        /// that is a StudyEmpty is added before inserting new patient objects.
        /// </summary>
        /// <param name="dataObject">DataObject to register.</param>
        public virtual void Register(IDICOMMediaHierarchicalDataObject dataObject)
        {
            if (dataObject == null)
            {
                return;
            }
            int offset = dataObject.DirectoryRecordOffset;
            String roid = ((IPersistentDataObject)dataObject).ROID;
            if (roid != null)
            {
                // A written record (offset ≥ 0) is keyed by offset; a pending record is keyed by
                // its add index. The same ROID can only be in one table at a time, because
                // AdjustOffsets unregisters before re-registering.
                if (offset >= 0)
                {
                    roidToOffsetTable[roid] = offset;
                }
                else
                {
                    offset = dataObject.AddIndex;
                    roidToAddIndexTable[roid] = offset;
                }
            }

        }

        /// <summary>
        /// Unregister a DataObject from the administration's data object map.
        /// </summary>
        /// <param name="roid">ROID of object to unregister.</param>
        public virtual void Unregister(String roid)
        {
            if (roid == null)
            {
                return;
            }
            // Removing from the offset table first means a ROID that is somehow in both tables
            // needs two calls to be fully unregistered.
            if (roidToOffsetTable.ContainsKey(roid))
            {
                roidToOffsetTable.Remove(roid);
            }
            else
            {
                roidToAddIndexTable.Remove(roid);
            }
        }
 		

        /// <summary>
        /// Register an mrdr container
        /// </summary>
        /// <param name="mrdrContainer">mrdr container to register.</param>
        public virtual void RegisterMrdr(IDICOMDirectoryRecordContainer mrdrContainer)
        {
            if (mrdrContainer == null)
            {
                return;
            }
            DICOMDataObject mrdr = (DICOMDataObject) mrdrContainer.DirectoryRecord;
            int offset = mrdr.OffsetInStream;
            // Containers for MRDRs not yet written (negative offset) are not tracked, so
            // GetMrdrContainer cannot find them by offset.
            if (offset >= 0)
            {             
                mrdrRecordTable[(uint)offset] = mrdrContainer;
            }
        }
		

        /// <summary>
        /// Unregister an mrdr entry.
        /// </summary>
        /// <param name="offset">Offset of mrdr container.</param>
        public virtual void UnregisterMrdr(int offset)
        {
            if (offset >= 0)
            {
                mrdrRecordTable.Remove((uint)offset);
            }
        }
		

        /// <summary>
        /// Adjust offsets in objects to allow for the addition of offsets when the attributes are encoded into a buffer.
        /// </summary>
        /// <param name="dataObject">The tree containing objects.</param>
        /// <param name="oldOffsetToNewOffsetTable">Mapping table between old offsets and new offsets.</param>
        ///<param name="finishAdjustments">Indicate whether to hide the mapping table.</param>
        public virtual void AdjustOffsets(DICOMMediaHierarchicalDataObject dataObject,
                                          UIntKeyDictionary<int> oldOffsetToNewOffsetTable,
                                          bool finishAdjustments)
        {
            CheckObsolete();
            // Called once per object in the tree after the DICOMDIR is rewritten. The last call
            // passes finishAdjustments to swap in the remapped tables.
            if (dataObject == null || oldOffsetToNewOffsetTable == null)
            {
                return;
            }
            int offset = dataObject.DirectoryRecordOffset;
            // Adjust the mareked object if Added with the off set
            int addIndex = dataObject.AddIndex;
            // A non-negative add index marks an object that was pending before the write. Its real
            // offset has already been set, so its children's pending indices are converted to
            // offsets too.
            if (addIndex >= 0)
            {
                dataObject.AddIndex = -1;
                DICOMMediaLazyOrderedCollection lazyCollection = (DICOMMediaLazyOrderedCollection) dataObject.Children;
                // If lazyCollection is null then there is nothing to do.
                if (lazyCollection != null)
                {
                    List<int> addedObjectIndexList = lazyCollection.AddedObjectIndexList;
                    // If addedObjectIndexList is null then there is nothing to do.
                    if (addedObjectIndexList != null)
                    {
                        int size = addedObjectIndexList.Count;
                        if (size > 0)
                        {
                            List<int> newOffsetKeys = new List<int>(size);
                            int firstOffsetKey = 0;
                            for (int counter = 0; counter < size; counter++)
                            {
                                // This reads recordsAdded, which must not be cleared before every
                                // object has been adjusted. FinishOffsetAdjustments clears it, so
                                // it must run last.
                                int recordsAddedKeyValue = addedObjectIndexList[counter];
                                DICOMMediaHierarchicalDataObject recordOnCache =
                                    (DICOMMediaHierarchicalDataObject) recordsAdded[recordsAddedKeyValue];
                                int offsetKeyValue = recordOnCache.DirectoryRecordOffset;
                                newOffsetKeys.Add(offsetKeyValue);
                                // Zero is used to mean "not yet set", so a child whose new offset
                                // is 0 would not become the first offset.
                                if (firstOffsetKey == 0)
                                {
                                    firstOffsetKey = offsetKeyValue;
                                }
                            }

                            lazyCollection.FirstRecordOffset = firstOffsetKey;
                            lazyCollection.OffsetList = newOffsetKeys;
                            lazyCollection.AddedObjectIndexList = null;
                        }
                    }
                }
                // The ROID moves from the add-index table to the offset table, now that the object
                // has a real offset.
                string roid = dataObject.ROID;
                Unregister(roid);
                Register(dataObject);
            }
            else
            {
                if (offset > 0)
                {                                   
                    // The indexer is used instead of TryGetValue, so every positive offset
                    // reaching this point must be in the mapping.
                    int newKeyValue = oldOffsetToNewOffsetTable[offset];
                    dataObject.DirectoryRecordOffset = newKeyValue;
                    if (offsetToInMemoryRecordTable.ContainsKey(offset))
                    {
                        // Entries are moved into a separate table, so a new key cannot overwrite
                        // an old key that has not been processed yet.
                        if (updatedOffsetToInMemoryRecordTable == null)
                        {
                            updatedOffsetToInMemoryRecordTable = new UIntKeyDictionary<Object>(InitTableSize);
                        }
                        // Make sure the object is not in more than one table.
                        updatedOffsetToInMemoryRecordTable[newKeyValue] = dataObject;
                        offsetToInMemoryRecordTable.Remove(offset);
                    }
                    else
                    {
                        // A timed-cache entry is demoted to a weak reference under its new offset.
                        // FinishOffsetAdjustments clears the weak-reference table later.
                        Object removedItem = offsetToRecordTable[offset];
                        offsetToRecordTable.Remove(offset);
                        if (removedItem != null)
                        {
                            offsetToWeakRefTable[newKeyValue] = new WeakReference(removedItem);
                        }
                    }
                    string roid = dataObject.ROID;
                    Unregister(roid);
                    Register(dataObject);
                }
                DICOMMediaLazyOrderedCollection lazyCollection = (DICOMMediaLazyOrderedCollection) dataObject.Children;
                // If lazyCollection is null then there is nothing to do.
                if (lazyCollection != null)
                {
                    List<int> lazyCollectionOffsets = lazyCollection.OffsetList;
                    int firstOffset = lazyCollection.FirstRecordOffset;
                    if (firstOffset > 0)
                    {
                        int newOffset;
                        // If the old first record has no new offset, the first mapped offset in
                        // the list is used instead. Example: with list [100, 200] where only 200
                        // was kept and maps to 180, FirstRecordOffset becomes 180. If nothing
                        // maps, newOffset ends as 0.
                        if (!oldOffsetToNewOffsetTable.TryGetValue(firstOffset, out newOffset))
                        {
                            for (int counter = 0; counter < lazyCollectionOffsets.Count; counter++)
                            {
                                int mapKey = lazyCollectionOffsets[counter];
                                if (oldOffsetToNewOffsetTable.TryGetValue(mapKey, out newOffset))
                                {
                                    break;
                                }
                            }
                        }
                        lazyCollection.FirstRecordOffset = newOffset;
                    }
                    int size = lazyCollection.Count;
                    // Allow for the adding of new items to this collection (specific case is Image Collection).
                    // This may cause the actual List of offsets to exceed its initial capacity. 
                    List<int> lazyCollectionOffsetListOnNewData = new List<int>(size);
                    // The surviving written children come first, in their existing order, followed
                    // by the children that were pending before the write.
                    UpdateList(lazyCollectionOffsets, lazyCollectionOffsetListOnNewData, oldOffsetToNewOffsetTable);
                    List<int> addedObjectIndexList = lazyCollection.AddedObjectIndexList;
                    // If added object index index list is null then there is nothing to add.
                    if (addedObjectIndexList != null)
                    {
                        for (int counter = 0; counter < addedObjectIndexList.Count; counter++)
                        {
                            int indexAdded = addedObjectIndexList[counter];
                            DICOMMediaHierarchicalDataObject dataObjectNow =
                                (DICOMMediaHierarchicalDataObject) recordsAdded[indexAdded];
                            // Pending children must already have their new offsets assigned before
                            // their parent is adjusted.
                            int offsetChange = dataObjectNow.DirectoryRecordOffset;
                            lazyCollectionOffsetListOnNewData.Add(offsetChange);
                        }
                    }
                    lazyCollection.AddedObjectIndexList = null;
                    lazyCollection.OffsetList = lazyCollectionOffsetListOnNewData;
                }
            }
            if (finishAdjustments)
            {
                FinishOffsetAdjustments(oldOffsetToNewOffsetTable);
            }
        }

        /// <summary>
        /// Get an mrdr container at the given offset.
        /// </summary>
        /// <param name="mrdrOffset">Offset to check for the mrdr container.</param>
        /// <returns>MRDR container or null if offset is not the start of a recognized mrdr entry.</returns>
        public virtual IDICOMDirectoryRecordContainer GetMrdrContainer(int mrdrOffset)
        {
            CheckObsolete();
            // The MRDR record is read and wrapped only on the first request for an offset. After
            // that the registered container is reused.
            IDICOMDirectoryRecordContainer mrdrContainer = mrdrRecordTable[mrdrOffset];
            if (mrdrContainer == null)
            {
                IDataObject mrdr = GetObject(mrdrOffset);
                if (mrdr == null)
                {
                    throw new FailException("No MRDR Directory Record at offset " + mrdrOffset);
                }
                string recordType = GetString(mrdr, DICOMMediaAdministrationData.DIRECTORY_RECORD_TYPE_TAG);
                // The offset must point at a record of type MRDR. Any other record type fails
                // instead of being wrapped.
                if (recordType == null || !recordType.Equals("MRDR"))
                {
                    throw new FailException("No valid Directory Record Type in MRDR Record");
                }
                LogRecordType(recordType, dataDictionary);
                mrdrContainer = new DICOMDirectoryRecordContainer(mrdr);
                RegisterMrdr(mrdrContainer);
            }
            return mrdrContainer;
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        public virtual void ReleaseResources()
        {
            // Unlike MakeObsolete, this does not close the DICOMDIR stream and does not set the
            // obsolete flag. Later calls would therefore hit nulled tables rather than the
            // obsolete message.
            dicomDirTimer.Elapsed -= DicomDirElapsed;
            dicomDirTimer.Dispose();
            dicomDirTimer = null;            
            offsetToWeakRefTable = null;
            offsetToRecordTable = null;
            offsetToInMemoryRecordTable = null;
            mediaAdmin = null;
            readwriteController = null;
            ResetAccessor();
        }
        #endregion
    }
}
