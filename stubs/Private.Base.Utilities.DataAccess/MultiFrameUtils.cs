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

        private const uint NumberOfFramesTag = 0x00280008u;

        private const uint RowsTag = 0x00280010u;

        private const uint ColumnsTag = 0x00280011u;

        private const uint PerFrameFunctionalGroupsSequenceTag = 0x52009230u;


        /// <summary>
        /// Number of frames: with countFunctionalGroups, the items of the per-frame functional groups
        /// sequence when it is there; else Number of Frames (0028,0008); 1 when neither is there.
        /// </summary>
        public static int GetNrOfFrames(IDataObject composite, bool countFunctionalGroups)
        {
            if (countFunctionalGroups && composite.HasAttribute(PerFrameFunctionalGroupsSequenceTag))
            {
                IDataObject[] items = composite.GetDataObject(PerFrameFunctionalGroupsSequenceTag);
                if (items != null)
                    return items.Length;
            }
            return composite.HasAttribute(NumberOfFramesTag) ? DAIUtil.GetIntegerValue(composite, null, NumberOfFramesTag) : 1;
        }


        /// <summary>Bytes of one voxel's spectroscopy data (OF): Data Point Rows x Data Point Columns x 4, twice that for COMPLEX Data Representation (PS3.3 C.8.14.1).</summary>
        public static int GetVoxelSize(IDataObject composite)
        {
            int rows = composite.HasAttribute(0x00289001u) ? DAIUtil.GetIntegerValue(composite, null, 0x00289001u) : 1;
            int columns = composite.HasAttribute(0x00289002u) ? DAIUtil.GetIntegerValue(composite, null, 0x00289002u) : 1;
            int values = DAIUtil.GetStringValue(composite, 0x00289108u) == "COMPLEX" ? 2 : 1;
            return rows * columns * values * 4;
        }

        /// <summary>Number of voxels of a spectroscopy composite: Rows x Columns of each frame, times the frames.</summary>
        public static int GetNrOfVoxels(IDataObject composite)
        {
            int rows = composite.HasAttribute(RowsTag) ? DAIUtil.GetIntegerValue(composite, null, RowsTag) : 1;
            int columns = composite.HasAttribute(ColumnsTag) ? DAIUtil.GetIntegerValue(composite, null, ColumnsTag) : 1;
            return rows * columns * GetNrOfFrames(composite, true);
        }
    }
}
