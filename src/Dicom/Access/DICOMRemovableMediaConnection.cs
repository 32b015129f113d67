namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;

/// <summary>
/// Interface to remote dicom remote media. being removable media here
/// Default repository access level is:
///   DICOMRemovableMediaAccessLevelBundle
/// </summary>
public class DICOMRemovableMediaConnection : DICOMMediaConnection, IDataRepositoryConnection, IRepositoryInfo, IDICOMHomeDir {
    private string repositoryId;

    /// <summary>
    /// Default constructor which uses removable media access level bundle
    /// </summary>
    public DICOMRemovableMediaConnection() {
        // The media device comes from the broker and is cast to IConfiguration, IDICOMHomeDir and
        // IGetVolumeLabel elsewhere in this class, so the brokered type must implement all of
        // these or those members throw InvalidCastException.
        mediaDevice = (IDevice)Broker.GetBroker("DICOM_REMOVABLE_MEDIA").CreateInstance("IDevice");

        // load bundle
        LoadProperties("Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties.DICOMRemovableMediaAccessLevelBundle");
    }

    /// <summary>
    /// Set the configuration data for this device
    /// </summary>
    /// <param name="value">Named configuration data</param>
    public override IDataObject ConfigurationData {
        set {
            base.ConfigurationData = value;
            // also set it for the media device
            ((IConfiguration)mediaDevice).ConfigurationData = value;
            // The repository id is read from the same configuration and is later used to find the
            // home directory and the repository info.
            repositoryId = ConfigUtil.GetConfigStringValue(value, 0x30011059u, false);
        }
    }

    /// <summary>
    /// Init performs all actions needed to set device to operational
    /// </summary>
    public override void Init() {

        string homeDirPath = null;
        // The home dir is looked up only when the device supports it and configuration has been
        // set; otherwise the device gets a null path.
        if (mediaDevice is IDICOMHomeDir && configurationData != null) {
            homeDirPath = QStoreServiceUtilities.GetHomeDirPath(repositoryId);
        }
        // init the media device with the home dir and default value
        mediaDevice.Init(homeDirPath, -1);
    }

    /// <summary>
    /// Get/Set the DICOM home dir.
    /// </summary>
    /// <returns>Set/get the home dir</returns>
    public virtual string DICOMHomeDir {
        get {
            return ((IDICOMHomeDir)mediaDevice).DICOMHomeDir;
        }
        set {
            ((IDICOMHomeDir)mediaDevice).DICOMHomeDir = value;
        }
    }

    /// <summary>
    /// Set how the media device opens the DICOMDIR.
    /// </summary>
    public virtual DICOMDirContext DICOMDirOpenContext {
        set {
            ((IDICOMHomeDir)mediaDevice).DICOMDirOpenContext = value;
        }
    }

    /// <summary>
    /// Get the volume label - eg CD label etc (read only)
    /// </summary>
    /// <returns>Volume label or null if not known</returns>
    public string VolumeLabel {
        get {
            string anId;
            // Locks on this instance so that reading the volume label does not overlap other work
            // that locks the same connection.
            lock (this) {
                anId = ((IGetVolumeLabel)mediaDevice).VolumeLabel;
            }
            return anId;
        }
    }

    /// <summary>
    /// Gets the repository instance Dicom.  Not used for DICOM
    /// </summary>
    /// <returns>Root of repository hierarchy</returns>
    public IHierarchicalDataObject Root {
        get {
            return null;
        }
    }

    /// <summary>
    /// Close the repository
    /// </summary>
    public void CloseRepositoryConnection() {
    }

    /// <summary>
    /// Used
    /// </summary>
    public IDataObject RepositoryInfo {
        get {
            // The service is fetched again on each read, and the info is looked up by the
            // repository id set through ConfigurationData.
            IMediaRepositoryInfo theMediaInfo = (IMediaRepositoryInfo)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
            return DAIStreamUtil.GetDataObject(theMediaInfo.GetRepositoryInfo(this.repositoryId));
        }
        set {
        }
    }
}
}
