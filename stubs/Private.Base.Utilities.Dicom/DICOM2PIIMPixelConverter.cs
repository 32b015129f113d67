// Stand-in for the platform's DICOM to PIIM pixel converter: PIIM images keep their stored bits at the bottom (High Bit = Bits Stored - 1); pixels stored higher are shifted down.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public class DICOM2PIIMPixelConverter : IConversion
    {
        private const uint BitsStoredTag = 0x00280101u, HighBitTag = 0x00280102u, PixelDataTag = 0x7FE00010u;

        /// <summary>The same object, its 16-bit pixel values shifted so that High Bit becomes Bits Stored - 1.</summary>
        public IDataObject Convert(IDataObject inputDataObject)
        {
            int bitsStored = DAIUtil.GetIntegerValue(inputDataObject, BitsStoredTag);
            int highBit = DAIUtil.GetIntegerValue(inputDataObject, HighBitTag);
            int shift = highBit - (bitsStored - 1);
            if (shift == 0 || !inputDataObject.HasAttribute(PixelDataTag)) return inputDataObject;
            if (shift < 0) throw new FailException("High Bit " + highBit + " below Bits Stored " + bitsStored);
            int representation = inputDataObject.GetDORLELIORepresentation(PixelDataTag);
            if (representation != 3 && representation != 4)
                throw new FailException("Pixel data other than 16-bit values cannot be realigned (representation " + representation + ")");
            ushort[] pixels = inputDataObject.GetUInt16(PixelDataTag);
            ushort mask = (ushort)((1 << bitsStored) - 1);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (ushort)((pixels[i] >> shift) & mask);
            inputDataObject.SetUInt16(PixelDataTag, representation, inputDataObject.GetDICOMRepresentation(PixelDataTag), pixels);
            DAIUtil.SetUInt16Value(inputDataObject, HighBitTag, (ushort)(bitsStored - 1));
            return inputDataObject;
        }
    }
}
