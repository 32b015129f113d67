// Stand-in for the platform's typed write access to an attribute's values.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeWriteAccess
    {
        byte[] Byte { set; }
        short[] Int16 { set; }
        ushort[] UInt16 { set; }
        int[] Int32 { set; }
        uint[] UInt32 { set; }
        long[] Int64 { set; }
        float[] Single { set; }
        double[] Double { set; }
        string[] String { set; }
        string[] DataROID { set; }
        IDataObject[] DataObject { set; }
        IBulkData[] BulkData { set; }
    }
}
