namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A data object read from or written to a DICOM stream: it knows where its value stands in
    /// the stream and can drop the attributes that only belong to the encoding.
    /// </summary>
    public interface IDICOMDataObject
    {
        /// <summary>
        /// The encoded value of the attribute (raw bytes).
        /// </summary>
        byte[] GetDICOMValue(uint tag);

        /// <summary>
        /// Number of bytes before the first element of this object in its stream, -1 when unknown.
        /// </summary>
        int OffsetInStream { get; set; }

        /// <summary>
        /// Removes group length (element 0000) attributes and (0008,0001), in nested items too.
        /// </summary>
        void RemoveDICOMSyntaxAttributes();
    }
}
