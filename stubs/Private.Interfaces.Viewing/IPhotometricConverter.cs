// Stand-in for the platform's conversion of an image's pixel data to another photometric interpretation (e.g. palette color to RGB).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing
{
    public interface IPhotometricConverter
    {
        /// <summary>Takes the image (pixel module attributes and pixel data) to convert.</summary>
        void Init(IDataObject image);
        /// <summary>Converts the image in place to the photometric interpretation.</summary>
        void ConvertTo(string photometricInterpretation);
    }
}
