// Stand-in for the platform toolkit's tag helpers: a 32-bit tag is group (high 16 bits) and element (low 16 bits); an instance holds one tag.
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public class Tag
    {
        private readonly uint tag;

        /// <summary>A tag value, written as "(gggg,eeee)".</summary>
        public Tag(uint tag) { this.tag = tag; }

        /// <summary>DICOM tags the toolkit names (PS3.6).</summary>
        public const uint TAG_DICOMSOPCLASSUID = 0x00080016;
        public const uint TAG_DICOMMODALITY = 0x00080060;
        public const uint TAG_DICOMSERIESINSTANCEUID = 0x0020000E;

        public uint GetTag() { return tag; }
        public ushort GetGroup() { return Group(tag); }
        public ushort GetElement() { return Element(tag); }

        public static uint GetTag(uint group, uint element) { return ((group & 0xFFFF) << 16) | (element & 0xFFFF); }
        public static ushort GetElement(uint tag) { return Element(tag); }
        /// <summary>The tag of the platform's own (private-range) group and element.</summary>
        public static uint ToDORLELIOTag(int group, int element) { return ToTag(group, element); }

        public override string ToString() { return ToString(tag); }

        public static uint ToTag(ushort group, ushort element) { return ((uint)group << 16) | element; }
        public static uint ToTag(int group, int element) { return ((uint)group << 16) | (uint)(element & 0xFFFF); }
        public static ushort Group(uint tag) { return (ushort)(tag >> 16); }
        public static ushort GetGroup(uint tag) { return Group(tag); }
        public static ushort Element(uint tag) { return (ushort)(tag & 0xFFFF); }

        /// <summary>"(gggg,eeee)" of a group and element.</summary>
        public static string ToString(int group, int element) { return ToString(ToTag(group, element)); }
        public static string ToString(uint group, uint element) { return ToString(((group & 0xFFFF) << 16) | (element & 0xFFFF)); }

        /// <summary>"(gggg,eeee)".</summary>
        public static string ToString(uint tag)
        {
            return "(" + Group(tag).ToString("X4") + "," + Element(tag).ToString("X4") + ")";
        }

        /// <summary>"(gggg,eeee)", optionally followed by the dictionary name, VR and multiplicity of the tag.</summary>
        public static string ToString(uint tag, bool withName, bool withVR, bool withVM)
        {
            string text = ToString(tag);
            StandardDataDictionary.Entry entry = StandardDataDictionary.Instance.Find(tag);
            if (entry == null) return text;
            if (withName) text += " " + entry.Name;
            if (withVR) text += " " + entry.VR;
            if (withVM) text += " " + entry.VM;
            return text;
        }

        /// <summary>Command elements (PS3.7 annex E).</summary>
        public const uint CommandField = 0x00000100;
        public const uint Status = 0x00000900;
        public const uint OffendingElement = 0x00000901;
        public const uint ErrorComment = 0x00000902;
        public const uint AffectedSOPInstanceUID = 0x00001000;
    }
}
