// Stand-in for the platform's DICOM data attribute: an attribute that also holds its encoded (stream) form and knows its kind in the DICOM encoding.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataAttribute : IDataAttribute, IDataAttributeReadAccess
    {
        /// <summary>Group and element of the tag.</summary>
        ushort Group { get; }
        ushort Element { get; }
        /// <summary>The encoded value bytes (encoded from the value when not held).</summary>
        byte[] DICOMValue { get; }
        /// <summary>Length of the encoded value in bytes (for an item tag: the item length read).</summary>
        int DICOMLength { get; }
        /// <summary>Bytes before the attribute in its stream.</summary>
        int OffsetInStream { get; set; }
        bool HasDecodedValue();
        /// <summary>True for a group length attribute (element 0000).</summary>
        bool IsGroupLengthAttribute { get; }
        bool HasEncodedValue();
        /// <summary>Drops the encoded bytes, so they are encoded again from the value when next needed.</summary>
        void ForgetDICOMValue();
        bool IsBulkDataAttribute { get; }
        bool IsBulkySequence { get; }
        /// <summary>Group length, length-to-end or private creator (recognition code) element.</summary>
        bool IsSyntaxAttribute { get; }
        bool IsRecognitionCodeAttribute { get; }
        /// <summary>The tag of the private creator element that reserves this element's block.</summary>
        uint RecognitionCodeTag { get; }
        bool IsItemTagAttribute { get; }
        bool IsDelimiterAttribute { get; }
        bool IsSequenceDelimiterAttribute { get; }
    }
}
