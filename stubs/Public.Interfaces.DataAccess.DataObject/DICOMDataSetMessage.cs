// Stand-in for the platform's Command Data Set Type values (0000,0800): 0x0101 means no data set follows the command.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DICOMDataSetMessage : ushort
    {
        NO_DATASET_PRESENT = 0x0101
    }
}
