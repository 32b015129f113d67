// Stand-in for the platform's read access to a data object's attributes.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectReadAccess
    {
        string Type { get; }
        int NumberOfAttributes { get; }
        /// <summary>The attributes (IDataAttribute), a fresh list.</summary>
        IList Attributes { get; }
        uint[] AttributeTags { get; }
        bool HasAttribute(uint tag);
        bool IsKindOfType(string type);
        IDataAttribute GetAttribute(uint tag);
        IDataAttributeValue GetAttributeValue(uint tag);
        /// <summary>Platform representation of the attribute's values, or -1 when absent.</summary>
        int GetDORLELIORepresentation(uint tag);
        /// <summary>DICOM representation (VR) of the attribute's values, or -1 when absent.</summary>
        int GetDICOMRepresentation(uint tag);
        byte[] GetByte(uint tag);
        short[] GetInt16(uint tag);
        ushort[] GetUInt16(uint tag);
        int[] GetInt32(uint tag);
        uint[] GetUInt32(uint tag);
        long[] GetInt64(uint tag);
        float[] GetSingle(uint tag);
        double[] GetDouble(uint tag);
        string[] GetString(uint tag);
        string[] GetDataROID(uint tag);
        IDataObject[] GetDataObject(uint tag);
        IBulkData[] GetBulkData(uint tag);
    }
}
