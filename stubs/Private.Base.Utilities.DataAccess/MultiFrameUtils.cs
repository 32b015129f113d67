// Stand-in for the platform's multi-frame helpers: the size of one frame from the image pixel module.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class MultiFrameUtils
    {
        /// <summary>Rows x Columns x Samples per Pixel x bytes per sample (Bits Allocated rounded up to bytes; 1 bit packs 8 pixels a byte); 0 when Rows or Columns is missing.</summary>
        public static int GetFrameSize(IDataObject dataObject)
        {
            ushort[] rows = dataObject.HasAttribute(RowsTag) ? dataObject.GetUInt16(RowsTag) : null;
            ushort[] columns = dataObject.HasAttribute(ColumnsTag) ? dataObject.GetUInt16(ColumnsTag) : null;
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
    
        /// <summary>Whether the object is a multi-frame image: of a type derived from "MFImage", or with more than one frame.</summary>
        public static bool IsMultiFrameImage(IDataObject dataObject)
        {
            return dataObject.IsKindOfType("MFImage") || Holds(dataObject, NumberOfFramesTag) && GetNrOfFrames(dataObject, false) > 1;
        }

        /// <summary>Whether the object holds the attribute; an object with cheap access is asked for the attributes it holds already, so the question loads nothing more.</summary>
        private static bool Holds(IDataObject dataObject, uint tag)
        {
            Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.IDataObjectCheapAccess cheap = dataObject as Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.IDataObjectCheapAccess;
            if (cheap == null) return dataObject.HasAttribute(tag);
            uint[] tags = cheap.AttributeTagsCheap;
            return tags != null && System.Array.IndexOf(tags, tag) >= 0;
        }

        /// <summary>Whether the object type derives from "MFImage" in the dictionary.</summary>
        public static bool IsMultiFrameImage(string objectType, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            return IsKindOf(objectType, "MFImage", dictionary);
        }

        /// <summary>Whether the object is an (enhanced) MR spectroscopy object: of a type derived from "EnhancedSpectroscopy", or of the MR Spectroscopy Storage SOP class.</summary>
        public static bool IsEnhancedSpectroscopy(IDataObject dataObject)
        {
            return dataObject.IsKindOfType("EnhancedSpectroscopy") || Holds(dataObject, 0x00080016u) && DAIUtil.GetStringValue(dataObject, 0x00080016u) == "1.2.840.10008.5.1.4.1.1.4.2";
        }

        public static bool IsEnhancedSpectroscopy(string objectType, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            return IsKindOf(objectType, "EnhancedSpectroscopy", dictionary);
        }

        private static bool IsKindOf(string objectType, string superType, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            for (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition t = dictionary == null ? null : dictionary.GetObjectTypeDefinition(objectType); t != null; t = t.Super)
                if (string.Equals(t.Name, superType, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The type of the frames of an image type: the child type, of it or of a super type, that derives from "Frame"; null when there is none.</summary>
        public static string GetFrameObjectType(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition imageType)
        {
            for (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition type = imageType; type != null; type = type.Super)
            {
                if (type.Children == null) continue;
                foreach (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition child in type.Children)
                    for (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition t = child; t != null; t = t.Super)
                        if (string.Equals(t.Name, "Frame", System.StringComparison.OrdinalIgnoreCase)) return child.Name;
            }
            return null;
        }

        /// <summary>Bytes of the pixel data of a volume definition: one frame's size times its frames (functional groups counted when asked).</summary>
        public static int GetVolumeDefinitionSize(IDataObject volumeDefinition, bool countFunctionalGroups)
        {
            return GetFrameSize(volumeDefinition) * GetNrOfFrames(volumeDefinition, countFunctionalGroups);
        }

        /// <summary>Adds a Referenced Image Sequence (0008,1140) item that references the frames 1..numberOfFrames (0008,1160) of the multi-frame instance (0008,1155, when given).</summary>
        public static void AddMFImageObjectSequence(IDataObject dataObject, string sopInstanceUID, short numberOfFrames, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            IDataObject item = new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject();
            item.Init((string)null);
            if (sopInstanceUID != null) item.SetString(0x00081155u, 15, 21, new[] { sopInstanceUID });
            int[] frames = new int[numberOfFrames];
            for (int i = 0; i < frames.Length; i++) frames[i] = i + 1;
            item.SetString(0x00081160u, 16, 9, System.Array.ConvertAll(frames, f => f.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            dataObject.SetDataObject(0x00081140u, 20, 17, new[] { item });
        }

        /// <summary>Whether the object type derives from "MFImage".</summary>
        public static bool IsMultiFrameImage(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition objectType)
        {
            return IsKindOf(objectType, "MFImage");
        }

        /// <summary>Whether the object type derives from "EnhancedSpectroscopy".</summary>
        public static bool IsEnhancedSpectroscopy(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition objectType)
        {
            return IsKindOf(objectType, "EnhancedSpectroscopy");
        }

        private static bool IsKindOf(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition objectType, string superType)
        {
            for (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition t = objectType; t != null; t = t.Super)
                if (string.Equals(t.Name, superType, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
