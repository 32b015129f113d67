// Stand-in for the platform's DICOM to PIIM pixel converter: PIIM images keep their stored bits at the bottom (High Bit = Bits Stored - 1); pixels stored higher are shifted down.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public class DICOM2PIIMPixelConverter : IConversion
    {
        private const uint BitsStoredTag = 0x00280101u, HighBitTag = 0x00280102u, PixelDataTag = 0x7FE00010u;

        /// <summary>The same object, its 16-bit pixel values (as values or native bulk data) shifted so that High Bit becomes Bits Stored - 1.</summary>
        public IDataObject Convert(IDataObject inputDataObject)
        {
            int bitsStored = DAIUtil.GetIntegerValue(inputDataObject, BitsStoredTag);
            int highBit = DAIUtil.GetIntegerValue(inputDataObject, HighBitTag);
            int shift = highBit - (bitsStored - 1);
            if (shift == 0 || !inputDataObject.HasAttribute(PixelDataTag)) return inputDataObject;
            if (shift < 0) throw new FailException("High Bit " + highBit + " below Bits Stored " + bitsStored);
            int representation = inputDataObject.GetDORLELIORepresentation(PixelDataTag);
            ushort mask = (ushort)((1 << bitsStored) - 1);
            if (representation == 3 || representation == 4)
            {
                ushort[] pixels = inputDataObject.GetUInt16(PixelDataTag);
                for (int i = 0; i < pixels.Length; i++) pixels[i] = (ushort)((pixels[i] >> shift) & mask);
                inputDataObject.SetUInt16(PixelDataTag, representation, inputDataObject.GetDICOMRepresentation(PixelDataTag), pixels);
            }
            else
            {
                // Bulk pixel data (native, little endian 16-bit words): read, shift, and held in memory from then on.
                IBulkData[] bulk = inputDataObject.GetBulkData(PixelDataTag);
                IBulkDataRandomAccess random = bulk == null || bulk.Length != 1 ? null : bulk[0] as IBulkDataRandomAccess;
                if (random == null || DAIUtil.GetIntegerValue(inputDataObject, 0x00280100u) != 16)
                    throw new FailException("Only 16-bit native pixel data can be realigned");
                byte[] bytes = new byte[bulk[0].Size];
                random.GetBulkSegment(0, bytes.Length, ref bytes, 0);
                for (int i = 0; i + 1 < bytes.Length; i += 2)
                {
                    int v = ((bytes[i] | bytes[i + 1] << 8) >> shift) & mask;
                    bytes[i] = (byte)v;
                    bytes[i + 1] = (byte)(v >> 8);
                }
                inputDataObject.SetBulkData(PixelDataTag, representation, inputDataObject.GetDICOMRepresentation(PixelDataTag),
                    new[] { DataItemsFactoryUtil.CreateIBulkData(bytes, null) });
            }
            DAIUtil.SetUInt16Value(inputDataObject, HighBitTag, (ushort)(bitsStored - 1));
            return inputDataObject;
        }
    }
}
