// Stand-in for the platform's typed read access to an attribute's values (null when the value is of another kind).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeReadAccess
    {
        byte[] Byte { get; }
        short[] Int16 { get; }
        ushort[] UInt16 { get; }
        int[] Int32 { get; }
        uint[] UInt32 { get; }
        long[] Int64 { get; }
        float[] Single { get; }
        double[] Double { get; }
        string[] String { get; }
        string[] DataROID { get; }
        IDataObject[] DataObject { get; }
        IBulkData[] BulkData { get; }
    }
}
