namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Zentevik.EvvaVex.Private.Base;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Represents the repository connection associated with a file system based, DICOM with Viewer,
    /// Media instance. 
    /// </summary>
    /// <remarks>
    /// 
    /// <para>An instance is aggregated by a <see cref="DICOMVRDataRepository"/> instance.
    /// </para>
    /// <para>An instance references a <see cref="DICOMVRAdministration"/> instance.
    /// </para>
    /// </remarks>
    public class DICOMVRConnection : DICOMMediaDataRepositoryConnection, IMediaFullEvent
    {
        private string storageLocation;
        private string overFlowStorageLocation;
        private bool mediaFull;
        private List<string[]> patientDetails;

        /// <summary>
        /// Gets or sets the configuration data object.
        /// </summary>
        public override IDataObject ConfigurationData
        {
            set
            {
                base.ConfigurationData = value;

                string storeId = ConfigUtil.GetConfigStringValue(value, 0x30011059u, true);
                IStoreService storeService = QStoreServiceUtilities.GetStoreService(storeId);
                string overFlowStorageId = QStoreServiceUtilities.GetOverFlowStorageId(storeId);
                QStoreServiceUtilities.IsExternalDrive(storeId);

                string[] storeIds = storeService.GetStoreIDs(overFlowStorageId, Environment.UserName);
                if (storeIds != null && storeIds.Length > 0)
                {
                    QStoreStoreInfo storeInfo = storeService.GetStoreInfo(storeIds[0]);
                    overFlowStorageLocation = storeInfo.AccessPath;
                }

                string storageId = QStoreServiceUtilities.GetStorageId(storeId);
                storeIds = storeService.GetStoreIDs(storageId, Environment.UserName);
                if (storeIds != null && storeIds.Length > 0)
                {
                    QStoreStoreInfo storeInfo = storeService.GetStoreInfo(storeIds[0]);
                    storageLocation = storeInfo.AccessPath;
                }
            }
        }

        /// <summary>
        /// Broker to share the objects between the pair
        /// </summary>
        private Broker contextBroker = Broker.GetBroker("DICOM_MEDIA");

        /// <summary>
        /// MediaFull event listeners list 
        /// </summary>
        private IList mediaFullListeners = new ArrayList();

        /// <summary>
        /// Event to notify listeners that media is full
        /// </summary>
        public event MediaFullEventHandler MediaFull
        {
            // Every add also subscribes the connection's handler to the administration again, so
            // with several listeners the handler runs once per subscription on each media-full
            // event.
            add
            {
                this.mediaFullListeners.Add(value);
                IMediaFullEvent dicomadmin = this.dicomAdministration as IMediaFullEvent;
                if (dicomadmin != null)
                {
                    dicomadmin.MediaFull += this.MediaFullHandler;
                }
            }

            remove
            {
                this.mediaFullListeners.Remove(value);
                IMediaFullEvent dicomadmin = this.dicomAdministration as IMediaFullEvent;

                if (dicomadmin != null)
                {
                    dicomadmin.MediaFull -= this.MediaFullHandler;
                }
            }
        }

        /// <summary>
        /// Media Full handler
        /// </summary>
        /// <param name="sender">Object that fires the event</param>
        public void MediaFullHandler(object sender)
        {
            if (LogEvent.dicomMedia.IsOn)
            {
                Log.LogInfo(LogEvent.dicomMedia, "MediaFullHandler called at native level");
            }

            // This is set before the DICOMDIR is written so the next store call waits for the disc
            // to be burned and emptied.
            this.mediaFull = true;

            //Generate DICOMDIR 
            this.GenerateDICOMDir();
            this.FireMediaFullEvent();
        }

        /// <summary>
        /// Generate DICOMDIR
        /// </summary>
        private void GenerateDICOMDir()
        {
            // Writes the index only when objects have been added since the last write, so repeated
            // calls after a span or on close do no extra work.
            if (!this.dicomAdministration.DicomDirObjectIsUptoDate)
            {
                StringBuilder actualStoragePath = new StringBuilder(this.storageLocation);
                actualStoragePath.Append(SystemConstants.fileSeparator);

                // Actual storage location // d:\msod\dicom\images
                actualStoragePath.Append(this.dicomAdministration.FileSetPathLeader); // d:\msod\dicom\images\DICOM

                // Get Patient Details InParams
                string forPatientSplit = DAIUtil.GetStringValue(this.inParamsData, 0x300114B8u);
                // Patient details are collected only when the in-param asks for patient split
                // information; otherwise the list stays null.
                if (!string.IsNullOrEmpty(forPatientSplit) && (string.Compare(forPatientSplit, "true", true) == 0))
                {
                    this.patientDetails = new List<string[]>();
                }
                else
                {
                    this.patientDetails = null;
                }

                this.DicomDirGenerate(actualStoragePath.ToString(), null, this.patientDetails);

                ((DICOMMediaReadWriteController) this.readWriteController).WriteDicomDir();
                this.dicomAdministration.DicomDirObjectIsUptoDate = true;
            }
        }

        #region IPatientSplitInformation Members

        /// <summary>
        /// Gets patient information
        /// </summary>
        /// <param name="patientDetailOutput"></param>
        /// <param name="patientSplit"></param>
        /// <param name="lastMedia"></param>
        public void GetPatientInformation(out List<string[]> patientDetailOutput, out bool patientSplit,
            bool lastMedia)
        {
            //Regenerate DICOMDIR
            this.GenerateDICOMDir();
            patientDetailOutput = this.patientDetails;
            IPatientSplitInformation splitInformation = this.dicomAdministration as IPatientSplitInformation;
            patientSplit = splitInformation.SplitPatientOnMedia(lastMedia);
        }

        #endregion

        /// <summary>
        /// Stores a single object in the DICOM repository
        /// </summary>
        /// <param name="dataObject">The data object to be stored</param>
        /// <param name="parent">The parent object to which the data object must be re-associated with</param>
        /// <param name="persistentDataObject">The stored data object</param>
        public override void StoreObject(IDataObject dataObject, IPersistentDataObject parent,
            out IPersistentDataObject persistentDataObject)
        {
            // After a media-full event the next store blocks until the burned disc folder is
            // removed, then brings the spanned data back before storing.
            if (this.mediaFull)
            {
                this.WaitForFreeSpace();
                this.MoveFromPingPong();
            }

            base.StoreObject(dataObject, parent, out persistentDataObject);
        }

        /// <summary>
        /// Stores a batch of objects in the DICOM repository
        /// </summary>
        /// <param name="dataObjectCltn">The data objects to be stored</param>
        /// <param name="parent">The parent object to which the data objects must be re-associated with</param>
        /// <param name="objectCltn">The stored data objects</param>
        public override void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent,
            out IList objectCltn)
        {
            if (this.mediaFull)
            {
                this.WaitForFreeSpace();
                this.MoveFromPingPong();
            }
            base.StoreObjects(dataObjectCltn, parent, out objectCltn);
        }

        /// <summary>
        /// Flushes the unwritten records to the file system.
        /// </summary>
        public override void CloseRepositoryConnection()
        {
            int timeBefore = 0;
            int timeAfter = 0;
            if (!this.aborted)
            {
                // On close, overflow data is brought back without waiting, then the DICOMDIR is
                // rebuilt to include it.
                if (this.mediaFull)
                {
                    this.MoveFromPingPong();
                    this.dicomAdministration.DicomDirObjectIsUptoDate = false;
                }

                timeBefore = Environment.TickCount;
                this.GenerateDICOMDir();
                timeAfter = Environment.TickCount;
            }

            base.CloseRepositoryConnection();

            Log.LogDebug(LogEvent.dicomMedia, "Time to regenerate:" + (timeAfter - timeBefore));
        }

        /// <summary>
        /// Fires mediaFull event
        /// </summary>
        private void FireMediaFullEvent()
        {
            for (int i = 0; i < this.mediaFullListeners.Count; i++)
            {
                MediaFullEventHandler mediaFullHandler = this.mediaFullListeners[i] as MediaFullEventHandler;
                if (mediaFullHandler != null)
                {
                    mediaFullHandler(this);
                }
            }
        }

        /// <summary>
        /// Move data from overflow storage to actual storage
        /// </summary>
        private void MoveFromPingPong()
        {
            StringBuilder source = new StringBuilder(this.overFlowStorageLocation);
            source.Append(SystemConstants.fileSeparator);
            source.Append(this.dicomAdministration.FileSetPathLeader);

            StringBuilder destination = new StringBuilder(this.storageLocation);
            destination.Append(SystemConstants.fileSeparator);
            destination.Append(this.dicomAdministration.FileSetPathLeader);

            // Same-drive moves can rename in place when the destination is absent; moves across
            // drives, or into a medium folder that is still there, move the files one by one.
            if (destination[0] == source[0] && !Directory.Exists(destination.ToString()))
            {
                Directory.Move(source.ToString(), destination.ToString());
            }
            else
            {
                FileCopyUtils.DirectoryMoveToDifferentVolume(source.ToString(), destination.ToString());
            }
        }

        /// <summary>
        /// Wait until media is empty
        /// </summary>
        private void WaitForFreeSpace()
        {
            StringBuilder actualStoragePath = new StringBuilder(this.storageLocation);
            actualStoragePath.Append(SystemConstants.fileSeparator);

            // Actual storage location // d:\msod\dicom\images
            actualStoragePath.Append(this.dicomAdministration.FileSetPathLeader); // d:\msod\dicom\images\DICOM

            string nodeToBeDeleted = actualStoragePath.ToString();
            while (this.mediaFull)
            {
                if (!Directory.Exists(nodeToBeDeleted))
                {
                    this.mediaFull = false;
                    break;
                }

                Thread.Sleep(1000);
            }
        }
    }
}
