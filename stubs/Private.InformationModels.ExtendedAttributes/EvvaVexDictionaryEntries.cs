// Stand-in for the platform's extended (private) dictionary tags: movie settings of the configuration and the DICOM encapsulated-document attributes.
namespace Zentevik.EvvaVex.Private.InformationModels.ExtendedAttributes
{
    public enum EvvaVexDictionaryEntries : uint
    {
        MPEGFRAMERATE = 0x30011201,
        CINECAPCOMPRATIO = 0x30011205,
        CINECAPCOMPTYPE = 0x30011451,
        CINECAPSHWOPTDLG = 0x30011453,
        DICOMENCAPSULATEDDOC = 0x00420011,
        DICOMMIMETYPE = 0x00420012,
    }
}
