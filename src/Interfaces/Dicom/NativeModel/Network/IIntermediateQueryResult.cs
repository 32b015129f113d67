using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// Query results taken one by one as they arrive instead of as one list.
    /// </summary>
    public interface IIntermediateQueryResult
    {
        IHierarchicalDataObject NextIntermediateQueryResult { get; }

        void SetIntermediateQueryResultMode();
    }
}
