// Stand-in for the platform's write access to a data object's attributes by tag.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectWriteAccess
    {
        /// <summary>Removes the attribute; an absent tag is ignored.</summary>
        void RemoveTag(uint tag);
        void SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values);
        void SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values);
        void SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values);
        void SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values);
        void SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values);
        void SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values);
        void SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values);
        void SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values);
        void SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values);
        void SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values);
        void SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[] values);
        void SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[] values);
    }
}
