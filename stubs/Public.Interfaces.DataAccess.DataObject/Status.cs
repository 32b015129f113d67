// Stand-in for the platform's DIMSE status values (PS3.7 annex C).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum Status : ushort
    {
        DICOM_SUCCESS = 0x0000
    }
}
