// Stand-in for the platform's DICOM dictionary services for private groups: where a private creator's block goes, and the creator string of a block.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataDictionary
    {
        /// <summary>The element (block number) the dictionary assigns to the private creator in the group, or -1 when it has none.</summary>
        int GetReallocationElement(int group, int element, string recognitionCodeName);
        /// <summary>The private creator string of the block (group, creator element), or null.</summary>
        string GetRecognitionCodeString(uint groupSlot);
    }
}
