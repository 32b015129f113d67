/*
 * Media repository that keeps a DICOM home directory and a directory-open context and passes both
 * to the native repository when that repository supports IDICOMHomeDir, either at once or when it
 * is set up later. It also relays repository-update notifications. One handler is registered with
 * the FileRepositoryService while at least one subscriber exists, and each notification is posted
 * to every subscriber through the shared event queue. That queue can report a target for removal
 * through RemoveRepositoryUpdatedHandler.
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	public class PMSDICOMMediaDataRepository : PMSDICOMDataRepository,
        Private.Interfaces.Dicom.IDICOMHomeDir, // = decl. of DICOMHomeDir
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataSink, // used by import and create
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IRepositoryUpdatedEvent // to attend when the online directory is changed.
    {
        /// <summary>
        /// Local copies, so values set before the native repository exists still reach it in
        /// SetupNativeLevelRepository.
        /// </summary>
        private string dicomHomeDir;
        private Private.Interfaces.Dicom.DICOMDirContext dicomDirContext = null;

		public override void Init(Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject initData)
		{
			base.Init(initData);

			// A missing configuration value (null) leaves DICOMHomeDir untouched. A present value
			// goes through the property, so the native repository also gets it if it is already
			// set up.
			string tmpDicomHomeDir = Private.Base.Utilities.Config.ConfigUtil.GetConfigStringValue(initData, 0x30011024u, false);
			if(tmpDicomHomeDir != null)
				DICOMHomeDir = tmpDicomHomeDir;
		}

        protected override void SetupNativeLevelRepository()
        {
            base.SetupNativeLevelRepository();

            // Runs after base setup so that nativeRepository exists. The home directory is pushed
            // only when it is set; the context is pushed even when it is null.
            Private.Interfaces.Dicom.IDICOMHomeDir homedDir = this.nativeRepository as Private.Interfaces.Dicom.IDICOMHomeDir;
            if (homedDir != null)
            {
                if (dicomHomeDir != null)
			        homedDir.DICOMHomeDir = dicomHomeDir;

                homedDir.DICOMDirOpenContext = dicomDirContext;
            }
        }
		//========================================================================
		//
		//  Implementation of Private.Interfaces.Dicom.IDICOMHomeDir interface
		//
		//========================================================================
		virtual public string DICOMHomeDir
		{
			get
			{
				// The native repository's value wins whenever that repository supports the
				// interface; the local copy is only the fallback.
				if (nativeRepository != null && nativeRepository is Private.Interfaces.Dicom.IDICOMHomeDir)
					return ((Private.Interfaces.Dicom.IDICOMHomeDir) nativeRepository).DICOMHomeDir;

				return dicomHomeDir;
			}
			set
			{
				// Stored locally first, so the value also reaches a native repository that is set
				// up later.
				dicomHomeDir  = value;

				if (nativeRepository != null && nativeRepository is Private.Interfaces.Dicom.IDICOMHomeDir)
					((Private.Interfaces.Dicom.IDICOMHomeDir) nativeRepository).DICOMHomeDir = value;
			}
		}

        public virtual Zentevik.EvvaVex.Private.Interfaces.Dicom.DICOMDirContext DICOMDirOpenContext
        {
            set
            {
                // Write-only; kept for a later native setup and forwarded now when possible.
                this.dicomDirContext = value;
                if (nativeRepository != null && nativeRepository is Private.Interfaces.Dicom.IDICOMHomeDir)
                    ((Private.Interfaces.Dicom.IDICOMHomeDir)nativeRepository).DICOMDirOpenContext = value;
            }          
        }

        /// <summary>
        /// Subscribers of RepositoryUpdated. The list also serves as the lock for add, remove, the
        /// removal callback and dispatch.
        /// </summary>
        List<RepositoryUpdatedEventHandler> repositoryUpdatedListenerList = new List<RepositoryUpdatedEventHandler>(5);
        public event RepositoryUpdatedEventHandler RepositoryUpdated
        {
            add
            {
                lock (repositoryUpdatedListenerList)
                {
                // Only the first subscriber registers with the FileRepositoryService, using the
                // home directory as it is at that moment; later subscribers are only added to the
                // list.
                if (repositoryUpdatedListenerList.Count == 0)
                {
                    Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents repositoryServiceEvents;

                    repositoryServiceEvents = (Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents)
                        Public.Services.Foundation.Access.ServiceCreation.GetService(
                        GetType().Name, "FileRepositoryService");

                    if (repositoryServiceEvents != null)
                            repositoryServiceEvents.RegisterRepositoryUpdateEvent(
                           new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), dicomHomeDir);
                }
                repositoryUpdatedListenerList.Add(value);
                }
            }
            remove
            {
                lock (repositoryUpdatedListenerList)
                {
                repositoryUpdatedListenerList.Remove(value);

                // The service registration is dropped after the last subscriber leaves. This also
                // happens when remove is called on a list that is already empty, since Remove then
                // changes nothing.
                if (repositoryUpdatedListenerList.Count == 0)
                {
                    Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents repositoryServiceEvents;
                    repositoryServiceEvents = (Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents) 
                        Public.Services.Foundation.Access.ServiceCreation.GetService(GetType().Name, "FileRepositoryService");

                    if (repositoryServiceEvents != null)
						repositoryServiceEvents.UnregisterRepositoryUpdateEvent(
							new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), dicomHomeDir);
                }
                }
            }
        }

        /// <summary>
        /// Passed with every posted event as its removal callback. It takes the target out of the
        /// list and, when no subscribers are left, drops the service registration as remove does.
        /// </summary>
        void RemoveRepositoryUpdatedHandler(object sender, Delegate target)
        {
            Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents repositoryServiceEvents;
            lock (repositoryUpdatedListenerList)
            {
                repositoryServiceEvents = (Private.Connectivity.Interfaces.Media.IRepositoryServiceEvents)
                Public.Services.Foundation.Access.ServiceCreation.GetService(GetType().Name, "FileRepositoryService");

                if (repositoryUpdatedListenerList != null)
                {
                    {
                        repositoryUpdatedListenerList.Remove((RepositoryUpdatedEventHandler)target);
                        if (repositoryUpdatedListenerList.Count == 0)
                            repositoryServiceEvents.UnregisterRepositoryUpdateEvent(
                                new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent),
                                dicomHomeDir);
                    }
                }
            }
        }

        public void OnRepositoryUpdatedEvent(object sender)
        {
            lock (repositoryUpdatedListenerList)
            {
                // Subscribers are not called directly; each is queued with this repository as its
                // argument. A failure to post one is ignored, so the rest are still queued.
                int Count = repositoryUpdatedListenerList.Count;
                for (int i = 0; i < Count; i++)
                {
                    RepositoryUpdatedEventHandler d = repositoryUpdatedListenerList[i];
                    try
                    {
                        Private.Base.Utilities.Threading.PostedEvent postedevent =
                            new Private.Base.Utilities.Threading.PostedEvent(d, new object[] { this }, new Private.Base.Utilities.Threading.RemoveTargetDelegate(RemoveRepositoryUpdatedHandler));
                        Private.Base.Utilities.Threading.PostedEventQueue.EventQueue.PostEvent(postedevent);
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
