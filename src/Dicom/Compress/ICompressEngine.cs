using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    /// <summary>
    /// Compresses the frames of pixel data for a compressed transfer syntax, one frame per call.
    /// </summary>
    public interface ICompressEngine
    {
        /// <summary>
        /// Prepares for frames of the given geometry; returns the photometric interpretation of
        /// the compressed frames.
        /// </summary>
        string InitCompressorEngine(string transferSyntaxUID, int rows, int columns, int bitsStored, int bitsAllocated, int samplesPerPixel, string photometricInterpretation, short[] planarConfiguration);

        /// <summary>
        /// Parameters of the compression (for example the ratio of a lossy one).
        /// </summary>
        IDataObject OptionalParams { set; }

        /// <summary>
        /// Compresses the frame held in the first frameSize bytes of frame; returns the number of
        /// compressed bytes put in compressed (allocated as needed).
        /// </summary>
        int Compress(byte[] frame, int frameSize, ref byte[] compressed);

        /// <summary>
        /// Readies the engine for the next frame.
        /// </summary>
        void ReInit();
    }
}
