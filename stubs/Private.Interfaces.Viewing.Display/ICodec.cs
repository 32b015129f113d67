// Stand-in for the platform's image codec: renders the image of a data object and writes it in a picture file format.
using System.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.Display
{
    public interface ICodec
    {
        void Init(IDataObject imageObject);
        void WriteBmpStream(Stream stream);
        void WriteGifStream(Stream stream);
        void WritePngStream(Stream stream);
        void WriteTiffStream(Stream stream);
        /// <summary>Writes frame frameIndex as JPEG; compressionRatio 0 is the default quality.</summary>
        void WriteJpegStream(int frameIndex, Stream stream, int compressionRatio);
    }
}
