// Stand-in for the platform's multi-frame helpers: number of frames and of voxels of a multi-frame composite, from its DICOM attributes.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class MultiFrameUtils
    {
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

        /// <summary>Number of voxels of a spectroscopy composite: Rows x Columns of each frame, times the frames.</summary>
        public static int GetNrOfVoxels(IDataObject composite)
        {
            int rows = composite.HasAttribute(RowsTag) ? DAIUtil.GetIntegerValue(composite, null, RowsTag) : 1;
            int columns = composite.HasAttribute(ColumnsTag) ? DAIUtil.GetIntegerValue(composite, null, ColumnsTag) : 1;
            return rows * columns * GetNrOfFrames(composite, true);
        }
    }
}
