// Stand-in for the platform interface of one presentation context of an association (abstract syntax, proposed and accepted transfer syntaxes, id, result).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IPresentationContext
    {
        void Init(string abstractSyntax, string[] transferSyntaxes, int presentationCxtId);
        void Init(string abstractSyntax, string[] transferSyntaxes, int presentationCxtId, bool scuRole, bool scpRole);
        string AbstractSyntax { get; }
        string[] TransferSyntaxes { get; }
        int PresentationCxtId { get; }
        bool IsAccepted { get; }
        int AcceptanceState { get; }
        string AcceptedTransferSyntax { get; }
        /// <summary>True when an SCP/SCU role selection is proposed for the context.</summary>
        bool ExplicitRequestSCPSCURoles { get; }
        bool HasSCPRole { get; }
        bool HasSCURole { get; }
    }
}
