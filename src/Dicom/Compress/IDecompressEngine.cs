namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    /// <summary>
    /// Decompresses the fragments of encapsulated pixel data into frames.
    /// </summary>
    public interface IDecompressEngine
    {
        /// <summary>
        /// Prepares the engine. Returns the photometric interpretation the decompressed data will
        /// have when it differs from the given one, else null.
        /// </summary>
        string InitDecompressorEngine(string transferSyntaxUID, int bitsAllocated, string imageInterpretation,
                                      short planarConfiguration, int frameSize);

        /// <summary>
        /// Takes the next fragment (length bytes). When the fragments taken so far complete a frame,
        /// the frame is written into frame from offset on and the number of bytes written is
        /// returned; otherwise 0.
        /// </summary>
        int Decompress(byte[] fragment, int length, ref byte[] frame, int offset);

        /// <summary>Resets the engine for the next frame.</summary>
        void ReInit();
    }
}
