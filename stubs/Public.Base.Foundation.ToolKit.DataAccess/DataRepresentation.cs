// Stand-in for the platform toolkit's representations of query values; a long code string is held as a platform String (code 15).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public enum DataRepresentation
    {
        LongCodeString = 15,
        DataObject = 20,
    }
}
