// Stand-in for the DICOM object toolkit's dictionary tag: tag, VR and name from the standard dictionary.
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public class DictTag : IDictTag
    {
        public DictTag(uint tag, string vr, string name)
        {
            Tag = tag;
            VR = vr;
            Name = name;
        }

        public uint Tag { get; private set; }
        public string VR { get; private set; }
        public string Name { get; private set; }

        public override string ToString() { return "(" + (Tag >> 16).ToString("X4") + "," + (Tag & 0xFFFF).ToString("X4") + ") " + VR + " " + Name; }
    }
}
