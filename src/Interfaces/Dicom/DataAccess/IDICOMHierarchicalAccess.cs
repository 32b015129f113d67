namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A sequence value whose items are not held as an array but come from a record hierarchy,
    /// written by walking it from its root.
    /// </summary>
    public interface IDICOMHierarchicalAccess
    {
        INavigableHierarchy RootObject { get; set; }
    }
}
