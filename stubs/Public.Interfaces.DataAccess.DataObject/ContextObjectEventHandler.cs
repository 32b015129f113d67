// Stand-in for the platform's notification that context objects of a data object were added, changed or removed.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public delegate void ContextObjectEventHandler(object sender, uint[] tags, object[] objects);
}
