namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Compresses the frames of pixel data for an encapsulated transfer syntax, one whole frame
    /// per call.
    /// </summary>
    public interface ICompressEngine
    {
        /// <summary>
        /// Prepares the engine for frames of the given geometry. Returns the photometric
        /// interpretation the compressed data will have when it differs from the given one, else null.
        /// </summary>
        string InitCompressorEngine(string transferSyntaxUID, int rows, int cols, int pixelDepth, int bitsAllocated,
                                    int samplesPerPixel, string colorInterpretation, short[] planarConfiguration);

        /// <summary>
        /// Compresses the first length bytes of data (one frame). The result is returned in
        /// compressed (a new array, possibly longer than the result); the return value is its length.
        /// </summary>
        int Compress(byte[] data, int length, ref byte[] compressed);

        /// <summary>Resets the engine between frames.</summary>
        void ReInit();

        /// <summary>
        /// Optional parameters: compression ratio (3001,1205) for lossy syntaxes, huffman table
        /// generation (3001,1206) for lossless ones.
        /// </summary>
        IDataObject OptionalParams { get; set; }
    }
}
