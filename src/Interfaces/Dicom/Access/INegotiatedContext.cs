using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access
{
    /// <summary>
    /// The outcome of an association negotiation: the presentation context and transfer syntax to
    /// use for a SOP class.
    /// </summary>
    public interface INegotiatedContext
    {
        /// <summary>The accepted transfer syntax UID of a presentation context.</summary>
        string GetTransferSyntaxUID(int presentationContextId);

        /// <summary>The accepted transfer syntax of a presentation context.</summary>
        IDICOMTransferSyntax GetTransferSyntax(int presentationContextId);

        /// <summary>The accepted presentation context for a SOP class (directly or through a meta SOP class).</summary>
        int GetPresentationContextId(string SOPClassUID);
    }
}
