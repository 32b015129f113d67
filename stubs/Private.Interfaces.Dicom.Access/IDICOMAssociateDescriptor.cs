// Stand-in for the platform interface of an association's negotiated parameters (titles, PDU sizes, presentation contexts, TLS, reject/abort fields).
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMAssociateDescriptor
    {
        void DebugDump();
        string AssociationSummary { get; }
        int ARTIMValue { get; set; }
        int ReplyTimeout { get; set; }
        int SpecificReplyTimeout { get; set; }
        int AssociationTimeoutSCU { get; set; }
        int AssociationTimeoutSCP { get; set; }
        void SetAssociationState(int state, int subState);
        String AssociationID { get; }
        int GetAssociationState();
        int AssociationSubState { get; }
        String AssociationStateString { get; }
        bool IsAssociated { get; }
        String CalledAETitle { get; set; }
        String CallingAETitle { get; set; }
        String PeerAETitle { get; }
        bool IsAssociationAcceptor { get; set; }
        IPresentationContext[] PresentationContexts { get; set; }
        IPresentationContext[] AllPresentationContexts { get; }
        int MaxDataPDULength { get; set; }
        int PeerMaxDataPDULength { get; set; }
        String ApplicationContextName { get; set; }
        String ImplementationClassUID { get; set; }
        String ImplementationVersionName { get; set; }
        String PeerImplementationClassUID { get; set; }
        String PeerImplementationVersionName { get; set; }
        bool AcceptIllegalSCUSCPRoles { get; set; }
        bool LogAllIllegalDICOM { get; set; }
        Int16 MaxOperationsInvoked { get; set; }
        Int16 MaxOperationsPerformed { get; set; }
        String TCPIPAddressURL { get; set; }
        String PeerHostName { get; set; }
        String TLSCertificate { get; set; }
        String PeerTLSCertificateName { get; set; }
        Boolean TLSSecure { get; set; }
        Boolean TLSEncryption { get; set; }
        Boolean TLSAuthentication { get; set; }
        Byte IncomingRejectResult { get; set; }
        String IncomingRejectResultString { get; }
        Byte IncomingRejectSource { get; set; }
        String IncomingRejectSourceString { get; }
        Byte IncomingRejectReason { get; set; }
        String IncomingRejectReasonString { get; }
        Byte IncomingAbortSource { get; set; }
        String IncomingAbortSourceString { get; }
        Byte IncomingAbortReason { get; set; }
        String IncomingAbortReasonString { get; }
        Byte OutgoingRejectResult { get; set; }
        String OutgoingRejectResultString { get; }
        Byte OutgoingRejectSource { get; set; }
        String OutgoingRejectSourceString { get; }
        Byte OutgoingRejectReason { get; set; }
        String OutgoingRejectReasonString { get; }
        Byte OutgoingAbortSource { get; set; }
        String OutgoingAbortSourceString { get; }
        Byte OutgoingAbortReason { get; set; }
        String OutgoingAbortReasonString { get; }
    }
}
