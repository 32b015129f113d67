
namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// A daemon that reads N-EVENT-REPORTs off an association on its own thread.
    /// </summary>
    public interface IDICOMNEvent
    {
        void Start();

        void Interrupt();

        bool IOError { get; }
    }
}
