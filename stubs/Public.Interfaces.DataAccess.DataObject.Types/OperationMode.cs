// Stand-in for the platform's mode of a single-value write: REPLACE sets the attribute to the one value given.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Types
{
    public enum OperationMode
    {
        REPLACE = 0,
    }
}
