using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-CREATE SCU (PS3.7 10.1.5): creates a SOP instance at the peer and keeps the response.
    /// </summary>
    public interface IDICOMNCreateSCU
    {
        void Create(IDataObject dataObject);

        IDataObject ResponseData { get; }

        UInt16 ResponseStatus { get; }
    }
}
