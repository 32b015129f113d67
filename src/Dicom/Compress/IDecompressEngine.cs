namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    /// <summary>
    /// Decompresses the fragments of encapsulated pixel data, frame after frame.
    /// </summary>
    public interface IDecompressEngine
    {
        /// <summary>
        /// Prepares for frames of frameSize bytes; returns the photometric interpretation of the
        /// decompressed frames.
        /// </summary>
        string InitDecompressorEngine(string transferSyntaxUID, int bitsAllocated, string photometricInterpretation, short planarConfiguration, int frameSize);

        /// <summary>
        /// Decompresses the first fragmentLength bytes of fragment into frame from offset on;
        /// returns the number of bytes added to the frame.
        /// </summary>
        int Decompress(byte[] fragment, int fragmentLength, ref byte[] frame, int offset);

        /// <summary>
        /// Readies the engine for the next frame.
        /// </summary>
        void ReInit();
    }
}
