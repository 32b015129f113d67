// Stand-in for the platform's codec control: the pixel format an image processor renders into, kept in a data object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing
{
    public interface ICodecControl
    {
        int BitsAllocated { get; set; }
        int BitsStored { get; set; }
        int HighBit { get; set; }
        double PixelAspectRatio { get; set; }
        bool SignedPixels { get; set; }
        IDataObject DataObject { get; }
        int SamplesPerPixel { get; set; }
        string PhotometricInterpretation { get; set; }
        /// <summary>Rows and columns of the image made (width = columns).</summary>
        System.Drawing.Size Size { get; set; }
    }
}
