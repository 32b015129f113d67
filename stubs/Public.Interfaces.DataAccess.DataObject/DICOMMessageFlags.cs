// Stand-in for the platform's DIMSE message flags: the Command Data Set Type (0000,0800) value that says no data set follows.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DICOMMessageFlags : ushort
    {
        NO_DATASET = 0x0101
    }
}
