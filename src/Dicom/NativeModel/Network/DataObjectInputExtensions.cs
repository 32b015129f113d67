using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Reading into a data object that is held by a less specific interface.
    /// </summary>
    internal static class DataObjectInputExtensions
    {
        /// <summary>
        /// Reads the next data object into an object that is modifiable (as every data object
        /// created for reading is); throws InvalidCastException for one that is not.
        /// </summary>
        internal static void ReadDataObject(this IDataObjectInput input, IDataObject dataObject)
        {
            input.ReadDataObject((IDataObjectModify) dataObject);
        }
    }
}
