// Stand-in for the platform's data object: attributes keyed by 32-bit tag, each an array of values with its platform and DICOM representation, plus context objects under the indexer.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObject
    {
        string Type { get; }
        int NumberOfAttributes { get; }
        uint[] AttributeTags { get; }
        bool HasAttribute(uint tag);
        void RemoveTag(uint tag);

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

        /// <summary>Platform representation of the attribute's values, or -1 when absent.</summary>
        int GetDORLELIORepresentation(uint tag);
        /// <summary>DICOM representation (VR) of the attribute's values, or -1 when absent.</summary>
        int GetDICOMRepresentation(uint tag);

        /// <summary>Context object under the tag, or null.</summary>
        object this[uint tag] { get; set; }
    }
}
