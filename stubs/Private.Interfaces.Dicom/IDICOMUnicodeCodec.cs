// Stand-in for the platform interface of the DICOM character-set codec (bytes of a value <-> strings under the Specific Character Set).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMUnicodeCodec
    {
        IDICOMUnicodeCodec Create(string[] characterSet, string fallbackName);
        bool SameCharacterSets(string[] characterSets, string fallbackName);
        void InitializeCharacterSets(string[] characterSets, string fallbackName);
        byte[] StringToDicomBytes(string stringValue, byte padByte, bool personName, bool useSpecificCharacterSets);
        byte[] StringArrayToDicomBytes(string[] strings, int nrOfElements, byte padByte, bool personName, bool useSpecificCharacterSets);
        string DicomBytesToString(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets);
        string[] DicomBytesToStringArray(byte[] bytes, int mode, bool leading, byte padByte, bool personName, bool useSpecificCharacterSets);
        bool LogIllegalDICOM { set; }
        bool IllegalCharsAsQuesMark { set; }
    }
}
