// Stand-in for the platform interface of a DICOM transfer syntax: byte order, explicit/implicit VR, compression and the character-set codec used for values.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMTransferSyntax
    {
        void Init(bool useExplicitVr, bool useBigEndian, int usecompressFormat, string brokerContextForCompressor);
        void Init(bool useExplicitVr, bool useBigEndian);
        void InitFromUID(string transSyntaxUID);
        string TransferSyntaxUID { get; }
        bool UseExplicitVR { get; }
        bool UseBigEndian { get; }
        int CompressFormat { get; }
        bool AddGroupLengthAttributes { get; set; }
        bool IsCompressed { get; }
        string[] PreferredCharacterSets { get; set; }
        IDictionary ReplaceUnknownCharacterSets { get; set; }
        bool AllowIllegalDICOM { get; set; }
        bool LogIllegalDICOM { get; set; }
        int SpecificCharacterSetsRecursion { get; set; }
        void IncrementSpecificCharacterSetsRecursion();
        void DecrementSpecificCharacterSetsRecursion();
        bool IsSpecificCharacterSetsRecursionInitialised { get; }
        IDICOMUnicodeCodec DICOMUnicodeCodec { get; set; }
        bool EncodeForLengthOnly { get; set; }
        string CompressorBrokerContext { get; set; }
        bool IsLossyCompression { get; }
    }
}
