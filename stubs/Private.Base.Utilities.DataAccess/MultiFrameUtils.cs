// Stand-in for the platform's multi-frame helpers: the size of one frame from the image pixel module.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class MultiFrameUtils
    {
        /// <summary>Rows x Columns x Samples per Pixel x bytes per sample (Bits Allocated rounded up to bytes; 1 bit packs 8 pixels a byte); 0 when Rows or Columns is missing.</summary>
        public static int GetFrameSize(IDataObject dataObject)
        {
            ushort[] rows = dataObject.HasAttribute(0x00280010u) ? dataObject.GetUInt16(0x00280010u) : null;
            ushort[] columns = dataObject.HasAttribute(0x00280011u) ? dataObject.GetUInt16(0x00280011u) : null;
            if (rows == null || rows.Length == 0 || columns == null || columns.Length == 0) return 0;
            ushort[] samples = dataObject.HasAttribute(0x00280002u) ? dataObject.GetUInt16(0x00280002u) : null;
            ushort[] bits = dataObject.HasAttribute(0x00280100u) ? dataObject.GetUInt16(0x00280100u) : null;
            int samplesPerPixel = samples == null || samples.Length == 0 ? 1 : samples[0];
            int bitsAllocated = bits == null || bits.Length == 0 ? 8 : bits[0];
            long pixels = (long)rows[0] * columns[0] * samplesPerPixel;
            if (bitsAllocated == 1) return (int)((pixels + 7) / 8);
            return (int)(pixels * ((bitsAllocated + 7) / 8));
        }
    }
}
