// Stand-in for the platform's Command Data Set Type (0000,0800) value that says a data set follows (any value but 0x0101).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMCommandDataSetType
    {
        public const ushort DICOM_COMMAND_DATA_SET_PRESENT = 0x0102;
    }
}
