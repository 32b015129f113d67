// Stand-in for the platform's conversions of its DIMSE value enumerations to the 16-bit values sent.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMEnumExtensions
    {
        public static ushort ToUInt16(this DICOMCommand command)
        {
            return (ushort)command;
        }

        public static ushort ToUInt16(this DICOMDataSetMessage message)
        {
            return (ushort)message;
        }

        public static uint ToUInt32(this DICOMKey key)
        {
            return (uint)key;
        }
    }
}
