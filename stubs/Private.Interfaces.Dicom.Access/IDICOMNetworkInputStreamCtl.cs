// Stand-in for the platform interface that steers reading DIMSE messages from an association: which PDV kind and context came in, and waiting for the next message.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMNetworkInputStreamCtl
    {
        /// <summary>True when the incoming PDVs carry a command.</summary>
        bool CmdFlag { get; }

        /// <summary>True when the last fragment of the incoming message has been read.</summary>
        bool LastFragmentFlag { get; }

        /// <summary>The presentation context of the incoming PDVs.</summary>
        int PresentationContextId { get; }

        void WaitForNextObject();
    }
}
