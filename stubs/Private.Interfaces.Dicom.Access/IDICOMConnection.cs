// Stand-in for the platform's DICOM access-level connection: configured, then initialized before use.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMConnection
    {
        void Init();
        /// <summary>Read files through random access rather than as a stream.</summary>
        bool PreferRandomOverStream { get; set; }
    }
}
