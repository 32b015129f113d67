using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// A connection to a DICOM medium, set up by its repository with the medium's access level
    /// and DICOMDIR administration.
    /// </summary>
    public interface IDICOMMediaDataRepositoryConnection
    {
        void Init(IDataRepository repository, IDICOMConnection connection, IDICOMMediaAdministration administration, bool configReadAllowed, bool configWriteAllowed);

        /// <summary>The file access the connection works through.</summary>
        IDICOMConnection AccessLevel { get; }
    }
}
