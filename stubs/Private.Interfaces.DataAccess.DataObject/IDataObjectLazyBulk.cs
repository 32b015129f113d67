// Stand-in for the platform's data object whose bulk data is read lazily and must be closed (a Private interface: the PIIM import controller names it so).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectLazyBulk
    {
        /// <summary>Releases the source the bulk data would be read from.</summary>
        void CloseLazyBulkData();
    }
}
