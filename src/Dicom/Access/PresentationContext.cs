using System;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    /// <summary>
    /// One presentation context of an association: the abstract syntax (SOP class), the proposed
    /// transfer syntaxes, its odd id, and once negotiated the result (PS3.8 9.3.3.2: 0 acceptance,
    /// 1 user rejection, 2 no reason, 3 abstract syntax not supported, 4 transfer syntaxes not
    /// supported) with the one accepted transfer syntax. It also carries the SCP/SCU role selection
    /// (PS3.7 D.3.3.4): the roles proposed by the requestor and those granted by the acceptor.
    /// </summary>
    public class PresentationContext : IPresentationContext
    {
        /// <summary>No answer has been given for this context yet.</summary>
        public const int NotNegotiated = 0xFF;
        public const int UserRejection = 1;
        public const int NoReason = 2;
        public const int AbstractSyntaxNotSupported = 3;
        public const int TransferSyntaxesNotSupported = 4;

        string abstractSyntax;
        string[] transferSyntaxes;
        int presentationCxtId;
        int acceptanceState = NotNegotiated;
        string acceptedTransferSyntax;

        bool roleSelectionProposed;
        bool proposedSCPRole;
        bool proposedSCURole;
        bool roleSelectionAnswered;
        bool acceptedSCPRole;
        bool acceptedSCURole;

        public PresentationContext()
        {
        }

        public PresentationContext(string abstractSyntax, string[] transferSyntaxes, int presentationCxtId)
        {
            Init(abstractSyntax, transferSyntaxes, presentationCxtId);
        }

        public virtual void Init(string abstractSyntax, string[] transferSyntaxes, int presentationCxtId)
        {
            this.abstractSyntax = abstractSyntax;
            this.transferSyntaxes = transferSyntaxes ?? new string[0];
            this.presentationCxtId = presentationCxtId;
            acceptanceState = NotNegotiated;
            acceptedTransferSyntax = null;
            roleSelectionProposed = false;
            roleSelectionAnswered = false;
        }

        /// <summary>
        /// A context that proposes an SCP/SCU role selection: scpRole and scuRole are the roles the
        /// requestor offers to take for the SOP class.
        /// </summary>
        public virtual void Init(string abstractSyntax, string[] transferSyntaxes, int presentationCxtId, bool scpRole, bool scuRole)
        {
            Init(abstractSyntax, transferSyntaxes, presentationCxtId);
            RequestingSCPSCURoles(scpRole, scuRole);
        }

        public virtual string AbstractSyntax
        {
            get { return abstractSyntax; }
        }

        public virtual string[] TransferSyntaxes
        {
            get { return transferSyntaxes; }
        }

        public virtual int PresentationCxtId
        {
            get { return presentationCxtId; }
        }

        public virtual bool IsAccepted
        {
            get { return acceptanceState == Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ACCEPTANCE; }
        }

        public virtual int AcceptanceState
        {
            get { return acceptanceState; }
        }

        public virtual string AcceptedTransferSyntax
        {
            get { return acceptedTransferSyntax; }
        }

        /// <summary>True when a role selection is proposed for this context.</summary>
        public virtual bool ExplicitRequestSCPSCURoles
        {
            get { return roleSelectionProposed; }
        }

        /// <summary>The SCP role: as answered when the selection was answered, else as proposed.</summary>
        public virtual bool HasSCPRole
        {
            get { return roleSelectionAnswered ? acceptedSCPRole : proposedSCPRole; }
        }

        /// <summary>The SCU role: as answered when the selection was answered, else as proposed.</summary>
        public virtual bool HasSCURole
        {
            get { return roleSelectionAnswered ? acceptedSCURole : proposedSCURole; }
        }

        /// <summary>True when the requestor proposed a role selection for this context.</summary>
        public virtual bool IsRoleSelectionProposed
        {
            get { return roleSelectionProposed; }
        }

        public virtual bool ProposedSCPRole
        {
            get { return proposedSCPRole; }
        }

        public virtual bool ProposedSCURole
        {
            get { return proposedSCURole; }
        }

        /// <summary>True when the acceptor answered the role selection.</summary>
        public virtual bool IsRoleSelectionAnswered
        {
            get { return roleSelectionAnswered; }
        }

        public virtual bool AcceptedSCPRole
        {
            get { return acceptedSCPRole; }
        }

        public virtual bool AcceptedSCURole
        {
            get { return acceptedSCURole; }
        }

        /// <summary>
        /// The requestor's role proposal: as requestor it is what we propose, as acceptor what the
        /// peer proposed.
        /// </summary>
        public virtual void RequestingSCPSCURoles(bool scpRole, bool scuRole)
        {
            roleSelectionProposed = true;
            proposedSCPRole = scpRole;
            proposedSCURole = scuRole;
        }

        /// <summary>
        /// The acceptor's answer to a role selection. A role granted that was not proposed is
        /// illegal (PS3.7 D.3.3.4); it throws unless illegal roles are accepted.
        /// </summary>
        public virtual void AcceptSCPSCURoles(bool scpRole, bool scuRole, bool acceptIllegalRoles, bool logIllegal)
        {
            bool illegal = (scpRole && (!roleSelectionProposed || !proposedSCPRole))
                           || (scuRole && roleSelectionProposed && !proposedSCURole);
            if (illegal)
            {
                string why = "Illegal SCP/SCU role selection for " + abstractSyntax + ": granted SCP=" + scpRole + " SCU=" + scuRole
                             + ", proposed SCP=" + proposedSCPRole + " SCU=" + proposedSCURole;
                if (!acceptIllegalRoles)
                {
                    Log.LogNonRecoverableError(LogEvent.dulViolation, why);
                    throw new DICOMException(why);
                }
                if (logIllegal)
                {
                    Log.LogWarning(LogEvent.dulViolation, why + " (accepted)");
                }
            }
            roleSelectionAnswered = true;
            acceptedSCPRole = scpRole;
            acceptedSCURole = scuRole;
        }

        /// <summary>
        /// The acceptor's result for this context, with the accepted transfer syntax when the
        /// result is acceptance.
        /// </summary>
        public virtual void Acceptance(byte result, string transferSyntaxUID)
        {
            acceptanceState = result;
            acceptedTransferSyntax = result == Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ACCEPTANCE ? transferSyntaxUID : null;
        }

        /// <summary>
        /// Ends the requestor's processing of an A-ASSOCIATE-AC: a context the acceptor did not
        /// answer counts as rejected without reason, and an accepted transfer syntax must be one
        /// that was proposed.
        /// </summary>
        public virtual void AcceptProcessingCompleted()
        {
            if (acceptanceState == NotNegotiated)
            {
                acceptanceState = NoReason;
                acceptedTransferSyntax = null;
            }
            else if (IsAccepted && Array.IndexOf(transferSyntaxes, acceptedTransferSyntax) < 0 && transferSyntaxes.Length > 0)
            {
                Log.LogWarning(LogEvent.dulViolation, "Presentation context " + presentationCxtId + " accepted with transfer syntax "
                               + acceptedTransferSyntax + " that was not proposed");
            }
            if (roleSelectionProposed && !roleSelectionAnswered)
            {
                // no answer: the default roles apply (requestor SCU, acceptor SCP)
                acceptedSCPRole = false;
                acceptedSCURole = true;
            }
        }

        /// <summary>
        /// Acceptor side: answers this requested context from the locally supported contexts. The
        /// first local context with the same abstract syntax that shares a transfer syntax decides;
        /// the accepted transfer syntax is the first one of the local list the requestor proposed.
        /// Roles are granted where both the requestor proposed them and the local context has them.
        /// </summary>
        public virtual void IntersectWith(IPresentationContext[] localContexts)
        {
            bool abstractSyntaxKnown = false;
            acceptanceState = AbstractSyntaxNotSupported;
            acceptedTransferSyntax = null;

            if (localContexts != null)
            {
                foreach (IPresentationContext local in localContexts)
                {
                    if (local == null || local.AbstractSyntax != abstractSyntax)
                    {
                        continue;
                    }
                    abstractSyntaxKnown = true;
                    foreach (string ts in local.TransferSyntaxes)
                    {
                        if (Array.IndexOf(transferSyntaxes, ts) >= 0)
                        {
                            acceptanceState = Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ACCEPTANCE;
                            acceptedTransferSyntax = ts;
                            break;
                        }
                    }
                    if (IsAccepted)
                    {
                        if (roleSelectionProposed)
                        {
                            PresentationContext localContext = local as PresentationContext;
                            bool localSCP = localContext != null && localContext.roleSelectionProposed ? localContext.proposedSCPRole : true;
                            bool localSCU = localContext != null && localContext.roleSelectionProposed ? localContext.proposedSCURole : true;
                            roleSelectionAnswered = true;
                            acceptedSCPRole = proposedSCPRole && localSCP;
                            acceptedSCURole = proposedSCURole && localSCU;
                        }
                        break;
                    }
                }
            }
            if (abstractSyntaxKnown && !IsAccepted)
            {
                acceptanceState = TransferSyntaxesNotSupported;
            }
        }

        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("        presentationContextId: ").Append(presentationCxtId).Append(SystemConstants.eol);
            buf.Append("        abstractSyntax:        ").Append(abstractSyntax).Append(SystemConstants.eol);
            foreach (string ts in transferSyntaxes ?? new string[0])
            {
                buf.Append("        transferSyntax:        ").Append(ts).Append(SystemConstants.eol);
            }
            buf.Append("        result:                ").Append(acceptanceState == NotNegotiated ? "not negotiated" : acceptanceState.ToString()).Append(SystemConstants.eol);
            if (acceptedTransferSyntax != null)
            {
                buf.Append("        acceptedTransferSyntax:").Append(acceptedTransferSyntax).Append(SystemConstants.eol);
            }
            if (roleSelectionProposed)
            {
                buf.Append("        proposed roles:        SCP=").Append(proposedSCPRole).Append(" SCU=").Append(proposedSCURole).Append(SystemConstants.eol);
            }
            if (roleSelectionAnswered)
            {
                buf.Append("        accepted roles:        SCP=").Append(acceptedSCPRole).Append(" SCU=").Append(acceptedSCURole).Append(SystemConstants.eol);
            }
            return buf.ToString();
        }
    }
}
