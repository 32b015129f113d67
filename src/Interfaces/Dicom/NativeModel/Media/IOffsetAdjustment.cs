using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
    /// <summary>
    /// A directory record whose offset attributes are set to where the referred records really
    /// landed once the DICOMDIR has been written.
    /// </summary>
    public interface IOffsetAdjustment
    {
        void AdjustOffsets(IDataObjectOutput outputStream, bool lastObject);
    }
}
