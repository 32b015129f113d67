using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The root of a PIIM repository connection: it shows the native connection's objects as PIIM objects. It is
    /// the persistent, hierarchical top object whose children are the patients; its view mode (full access or
    /// not) is set by the connection.
    /// </summary>
    public interface IRootDataObject : IHierarchicalDataObject, IPersistentDataObject, Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.IViewMode
    {
        /// <summary>Sets the PIIM connection and the native connection under it; only once.</summary>
        void Init(IDataRepositoryConnection theDorlelioConnection, IDataRepositoryConnection theNativeConnection);

        /// <summary>The object that gives full access to the objects below the root.</summary>
        IDataAccess FullAccessProvider { set; }
    }
}
