// Stand-in for the platform's frame-map constants: tags of multi-frame composites and spectroscopy voxels that the frame, volume and voxel codecs move between composite and normalized objects.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataModelItem
{
    public static class FrameMap
    {
        /// <summary>Tags of a multi-frame composite.</summary>
        public static class DACompMultiFrameTag
        {
            public const uint SOPClassUID = 0x00080016u;
            /// <summary>Private sequence of the volume definitions of a spectroscopy composite, and their count.</summary>
            public const uint VolumeDefinitions = 0x30011500u;
            public const uint NumberOfVolumeDefinitions = 0x30011501u;
        }

        /// <summary>Tags of a spectroscopy voxel (the values quoted beside the voxel codec).</summary>
        public static class DAVoxelTag
        {
            public const uint ZentevikPrivateMRVoxelLocation = 0x56000010u;
            public const uint ZentevikPrivateMRVoxelValues = 0x56000020u;
        }
    }
}
