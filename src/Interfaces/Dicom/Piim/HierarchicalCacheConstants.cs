namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Constants of the hierarchical cache.
    /// </summary>
    public static class HierarchicalCacheConstants
    {
        /// <summary>
        /// The unique key of each level of <see cref="RootLevels"/>: Patient ID, Study Instance UID,
        /// Series Instance UID and SOP Instance UID.
        /// </summary>
        public static readonly uint[] keysForLevel = new uint[] { 0x00100020u, 0x0020000Du, 0x0020000Eu, 0x00080018u };
    }
}
