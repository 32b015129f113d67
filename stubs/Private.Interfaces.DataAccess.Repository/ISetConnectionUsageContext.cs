// Stand-in for the platform's interface that tells a connection the other end of the transfer it takes part in.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface ISetConnectionUsageContext
    {
        /// <summary>The repository, connection and configuration that the data read here goes to.</summary>
        void SetACPImportContext(IDataRepository targetDataRepository, IDataRepositoryConnection targetDataRepositoryConnection, IDataObject targetConfigData);

        /// <summary>The repository, connection and configuration that the data written here comes from.</summary>
        void SetACPExportContext(IDataRepository sourceDataRepository, IDataRepositoryConnection sourceDataRepositoryConnection, IDataObject sourceConfigData);

        /// <summary>True while a transfer through the connection runs.</summary>
        bool TransferInProgress { set; }
    }
}
