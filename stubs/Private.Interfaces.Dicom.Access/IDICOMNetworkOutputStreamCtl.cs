// Stand-in for the platform interface that steers writing DIMSE messages on an association: PDV kind, last fragment and presentation context of what is written next.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMNetworkOutputStreamCtl
    {
        /// <summary>True when the outgoing PDVs carry a command.</summary>
        bool CmdFlag { set; }

        /// <summary>True when the next write ends the outgoing message.</summary>
        bool LastFragmentFlag { set; }

        /// <summary>The presentation context of the outgoing PDVs.</summary>
        int PresentationContextId { set; }
    }
}
