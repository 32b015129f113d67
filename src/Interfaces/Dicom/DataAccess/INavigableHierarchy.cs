namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A node of a record hierarchy (a DICOMDIR tree) that can be walked depth first, record
    /// after record, as the records are written one after the other.
    /// </summary>
    public interface INavigableHierarchy
    {
        /// <summary>
        /// The next record in depth-first order (first child, else next sibling further up), or
        /// null when the walk is done.
        /// </summary>
        INavigableHierarchy NextRecord { get; }

        /// <summary>
        /// Starts the walk below this node again.
        /// </summary>
        void ResetNavigation();

        /// <summary>
        /// Index of the child the walk is at.
        /// </summary>
        int CurrentIndex { get; }
    }
}
