namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access
{
    /// <summary>
    /// A DICOM stream that counts its position from an offset, so the positions of nested
    /// streams match the positions in the enclosing one.
    /// </summary>
    public interface IStreamOffset
    {
        /// <summary>
        /// Bytes before the first byte of this stream in the enclosing stream.
        /// </summary>
        int Offset { get; set; }
    }
}
