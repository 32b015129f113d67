// Stand-in for the drive of a writable removable medium (a disc in a burner): a plain folder.
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// Stand-in for the drive of a writable removable medium (a disc in a burner): the medium is the folder of its home
    /// directory, read and written as plain files. The removable-media connection gives its device the repository's
    /// configuration; the medium's state comes from the removable media service (MediaFolderService).
    /// </summary>
    public class MediumFolderDevice : FileDevice, IConfiguration
    {
        public IDataObject ConfigurationData { get; set; }

        /// <summary>The device is the medium's folder, which is also the home of the files written to it.</summary>
        public override void Init(string deviceNumber, int options)
        {
            base.Init(deviceNumber, options);
            DICOMHomeDir = deviceNumber;
        }
    }
}
