namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The levels of the DICOM query/retrieve hierarchy, in order; the value is the index of the level in
    /// <see cref="HierarchicalCacheConstants.keysForLevel"/>.
    /// </summary>
    public enum RootLevels
    {
        Patient = 0,
        Study = 1,
        Series = 2,
        Image = 3
    }
}
