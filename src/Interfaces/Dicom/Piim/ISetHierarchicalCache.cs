namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Hands the hierarchical cache of a connection to an SCP controller that answers from it.
    /// </summary>
    public interface ISetHierarchicalCache
    {
        IHierarchicalCache HierarchicalCache { set; }
    }
}
