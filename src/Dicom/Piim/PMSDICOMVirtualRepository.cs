using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Types;

using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
	/// DataBase Driver for DORLELIO DataBase Type FileSystem
	/// </summary>
	public class PMSDICOMVirtualRepository : PMSDICOMMediaDataRepository
	{        
        /// <summary>
        /// Initializes the object after creation. 
        /// This contains some static configuration data.
        /// </summary>
        /// <param name="initData">Contains the partly filled repository object.</param>
        /// <exception cref="System.ArgumentException" />
        public override void Init(IDataObject initData)
        {
            base.Init(initData);
            // The repository ID doubles as the store ID for looking up the store service.
            string cdRomStorageId = ConfigUtil.GetConfigStringValue(ConfigurationData, (uint)DORLELIOConstant.DORLELIO_REPOSITORY_ID, true); //StorageID for accessing the cdrom store

            IStoreService storeService = QStoreServiceUtilities.GetStoreService(cdRomStorageId); //Use written util

            QStoreServiceUtilities.IsExternalDrive(cdRomStorageId);

            string storageid = QStoreServiceUtilities.GetStorageId(cdRomStorageId);

            // Store IDs are looked up for the current Windows user name.
            string[] doricstoreid = storeService.GetStoreIDs(storageid, Environment.UserName);

            // With no store found, the DICOM home directory keeps the value set by base Init.
            if (doricstoreid != null && doricstoreid.Length != 0)
            {
                QStoreStoreInfo storeInfo = storeService.GetStoreInfo(doricstoreid[0]);
                DICOMHomeDir = storeInfo.AccessPath;
            }

            // The broker context is assigned after base.Init, so anything base.Init resolved
            // through the broker used the earlier context.
            BrokerContext = "DORLELIO_DICOM_VIRTUAL_MEDIA";
		}
	}
}
