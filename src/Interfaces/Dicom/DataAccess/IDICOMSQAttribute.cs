namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A sequence value that can be told to write an explicit length instead of the one it
    /// would work out.
    /// </summary>
    public interface IDICOMSQAttribute
    {
        /// <summary>
        /// "old new" length pair: an item written with the old length gets the new one; null for
        /// none.
        /// </summary>
        string WriteSQExplicitLength { get; set; }
    }
}
