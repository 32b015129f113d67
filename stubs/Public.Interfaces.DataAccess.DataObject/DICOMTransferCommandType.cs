// Stand-in for the platform's Command Data Set Type (0000,0800) value that says no data set follows.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMTransferCommandType
    {
        public const ushort NoDataSet = 0x0101;
    }
}
