/*
 * Holds the negotiated state of one DICOM association: AE titles, PDU length limits, asynchronous
 * operation counts, TLS settings, timeouts, reject and abort codes, and the proposed and accepted
 * presentation contexts. Presentation contexts come in through the PresentationContexts setter,
 * which sorts them by id. IntersectWith makes this descriptor the acceptor's view: it takes over
 * the requestor's peer fields and contexts and intersects each context with this descriptor's own
 * configured list. AcceptProcessingCompleted then splits the array into an accepted-only list and
 * a list of all contexts. GetTransferSyntaxUID and GetPresentationContextId search the accepted
 * list and share a one-entry cache that either of them refills. Reject and abort bytes start at
 * 0xFF to mean unset, and ToString and AssociationSummary render the state for logging.
 */
using System;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.InformationModels.Dicom;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;

using Zentevik.EvvaVex.Private.Base.Utilities;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    /// <summary>
    /// Context for a dicom Service Class association.
    /// Shared between server connect - and server network interface layers.
    /// (AssociationManger, TcpIPManager and DICOMDownLayerManager).
    ///
    /// The three layers negotiates it for each association. 
    /// 
    /// (Pdu abbreviation used in the function signatures in the 
    /// interface and officially in the DICOM standard 
    /// refers to <b>P</b>rotocol<b>D</b>ata<b>U</b>nits,
    /// and is high level dicom application layer messages containing
    /// data to/from dicom service classes.)
    /// </summary>
    public class DICOMAssociateDescriptor : IDICOMAssociateDescriptor, INegotiatedContext
    {
        /// <summary>
        /// ARTIM timer value, stored and printed but not read by any other logic here.
        /// </summary>
        Int32 artTim;
        /// <summary>
        /// Chooses how a zero PDU length is read: when true, zero stands for Int32.MaxValue (no
        /// limit); when false, zero is stored as given. The constructor and both PDU length setters
        /// consult it.
        /// </summary>
        bool formallyRightMaxPDU;

        /// <summary>
        /// Index into DICOMAssociationStateConstants.assocStateStrings, so it must stay inside that
        /// table's range for AssociationStateString to work.
        /// </summary>
        int associateState;
        /// <summary>
        /// Index into assocSubstateStrings; zero is treated as no sub-state and is left out of the
        /// state string.
        /// </summary>
        int associateSubState;
        /// <summary>
        /// Set once in the constructor and exposed read-only through AssociationID.
        /// </summary>
        String associationID;

        /// <summary>
        /// This side's maximum data PDU length; only the PDU length setters and the constructor
        /// write it, and IntersectWith keeps it.
        /// </summary>
        int maxPduLength;
        /// <summary>
        /// The peer's maximum data PDU length; IntersectWith copies it from the original request.
        /// </summary>
        int peerMaxPduLength;

        String calledAETitle;
        String callingAETitle;
        /// <summary>
        /// Decides which AE title is the peer's in PeerAETitle and which label ToString prints.
        /// </summary>
        bool isAssociationAcceptor;

        /// <summary>
        /// Until AcceptProcessingCompleted runs, this and allPresentationContexts point to the same
        /// array; afterwards this holds only the accepted contexts, still in ascending id order.
        /// </summary>
        IPresentationContext[] presentationContexts;
        /// <summary>
        /// Every proposed context, accepted or rejected; AssociationSummary and ToString compare
        /// its length with presentationContexts to decide whether any were rejected.
        /// </summary>
        IPresentationContext[] allPresentationContexts;

        /// <summary>
        /// Asynchronous operations window; IntersectWith compares the acceptor's values with the
        /// requestor's, and 0 has its own meaning in that check.
        /// </summary>
        Int16 maxOperationsInvoked;
        Int16 maxOperationsPerformed;

        String applicationContextName;
        String implementationClassUID;
        String peerImplementationClassUID;
        String implementationVersionName;
        String peerImplementationVersionName;

        String peerTCPIPAddressURL;
        String peerHostName;
        String tlsCertificate;
        String peerTlsCertificateName;
        Boolean tlsSecure;
        Boolean tlsEncryption;
        Boolean tlsAuthentication;

        bool acceptIllegalSCUSCPRoles;
        bool logAllIllegalDICOM;

        Int32 associationTimeoutSCU = 0;
        Int32 associationTimeoutSCP = 0;

        /// <summary>
        /// 0xFF marks a reject or abort field that was never filled; FilteredAndNamedInfoString
        /// leaves such fields out of the dump and InfoString labels them.
        /// </summary>
        Byte incomingRejectResult = 0xFF;
        Byte incomingRejectSource = 0xFF;
        Byte incomingRejectReason = 0xFF;
        Byte incomingAbortSource = 0xFF;
        Byte incomingAbortReason = 0xFF;
        Byte outgoingRejectResult = 0xFF;
        Byte outgoingRejectSource = 0xFF;
        Byte outgoingRejectReason = 0xFF;
        Byte outgoingAbortSource = 0xFF;
        Byte outgoingAbortReason = 0xFF;

        //  time out in seconds
        int replyTimeout = 300;
        /// <summary>
        /// Negative or zero means no specific timeout is set, so SpecificReplyTimeout falls back to
        /// replyTimeout.
        /// </summary>
        int specificReplyTimeout = -1; 

        /// <summary>
        /// One-entry lookup cache shared by GetTransferSyntaxUID and GetPresentationContextId; id 0
        /// means empty, because GetTransferSyntaxUID never answers a lookup of id 0 from the cache.
        /// </summary>
        int cachePresentationContextId;
        String cacheTransferSyntax;
        String cacheSOPClassUID;
        /// <summary>
        /// Created on first use by GetPresentationContextId and reused for later meta SOP class
        /// lookups.
        /// </summary>
        DICOMMetaSOPClasses metaSOPClassHelper;

        /// <summary>
        /// Starts in the Idle state with sub-state Null, one operation invoked and performed, TLS
        /// off but authentication on, and unset reject and abort codes from the field initializers.
        /// </summary>
        public DICOMAssociateDescriptor()
        {
            associateState = (int) DICOMAssociationStateConstants.Idle;
            associateSubState = (int) DICOMAssociationStateConstants.Null;

            // formallyRightMaxPDU still has its default value at this point, so the branch chosen
            // follows from the field's declaration.
            if (formallyRightMaxPDU)
            {
                maxPduLength = Int32.MaxValue;
                peerMaxPduLength = Int32.MaxValue;
            }
            else
            {
                maxPduLength = 0;
                peerMaxPduLength = 0;
            }
            
            calledAETitle = null;
            callingAETitle = null;
            isAssociationAcceptor = false;
            presentationContexts = null;
            allPresentationContexts = null;
            maxOperationsInvoked = 1;
            maxOperationsPerformed = 1;
            applicationContextName = null;
            implementationClassUID = null;
            peerImplementationClassUID = null;
            implementationVersionName = null;
            peerImplementationVersionName = null;
            peerTCPIPAddressURL = null;
            peerHostName = null;
            tlsCertificate = null;
            tlsSecure = false;
            tlsEncryption = false;
            tlsAuthentication = true;
            acceptIllegalSCUSCPRoles = false;
            logAllIllegalDICOM = true;

            artTim = 0;               
            associationTimeoutSCU = 0;
            associationTimeoutSCP = 0;

            // Each descriptor takes its own id from DicomUIDGenerator.DicomUID.
            associationID = DicomUIDGenerator.DicomUID;

            cachePresentationContextId = 0;
            cacheTransferSyntax = null;
        }

        /// <summary>
        /// Writes the full ToString dump to the info log.
        /// </summary>
        public virtual void DebugDump()
        {
            Log.LogInfo(LogEvent.unknown, ToString());
        }

        /// <summary>
        /// Lists the accepted and rejected SOP classes as a string.
        /// </summary>
        public string AssociationSummary
        {
            // Accepted contexts are listed first. The rejected section is printed only when both
            // arrays exist and their lengths differ, which happens only after
            // AcceptProcessingCompleted has dropped at least one context.
            get
            {
                StringBuilder buf;

                buf = new StringBuilder();


                buf.Append("****** List of Successfully Associated SOP Classes *******");
                buf.Append(SystemConstants.eol);

                if (presentationContexts != null)
                {
                    for (int i = 0; i < presentationContexts.Length; i++)
                    {
                        // The cast needs the concrete PresentationContext; any other
                        // IPresentationContext implementation raises InvalidCastException.
                        PresentationContext presentationContext = (PresentationContext) presentationContexts[i];

                        buf.Append(SOPUtil.SopToName(presentationContext.AbstractSyntax));
                        buf.Append('(');
                        buf.Append(presentationContext.AbstractSyntax);
                        buf.Append(')');
                        buf.Append(SystemConstants.eol);
                    }
                }

                if (presentationContexts != null && allPresentationContexts != null && presentationContexts.Length != allPresentationContexts.Length)
                {
                    buf.Append("****** List of Rejected SOP Classes ******");
                    buf.Append(SystemConstants.eol);

                    for (int i = 0; i < allPresentationContexts.Length; i++)
                    {
                        PresentationContext presentationContext = (PresentationContext) allPresentationContexts[i];

                        // allPresentationContexts also holds the accepted contexts, so only those
                        // not accepted are listed here.
                        if (!presentationContext.IsAccepted)
                        {
                            buf.Append(SOPUtil.SopToName(presentationContext.AbstractSyntax));
                            buf.Append('(');
                            buf.Append(presentationContext.AbstractSyntax);
                            buf.Append(')');
                            buf.Append(SystemConstants.eol);
                        }
                    }
                }

                return buf.ToString();
            }
        }



        /// <summary>
        /// Gets a dump of this associate descriptor as a string.
        /// </summary>
        /// <returns>
        /// the displaystring of type string  
        /// </returns>
        public override string ToString()
        {
            // Builds a multi-line dump: role, state, any reject or abort codes that were set, peer
            // identity, TLS details, flags, timeouts, PDU and operation limits, implementation
            // identifiers, then each accepted and each rejected context.
            StringBuilder buf;

            buf = new StringBuilder();

            buf.Append(SystemConstants.eol);
            buf.Append("***** dump of associate descriptor ");
            buf.Append(isAssociationAcceptor ? "(Acceptor)" : "(Requestor)");
            buf.Append(" *****");
            buf.Append(SystemConstants.eol);

            buf.Append("    state:    ");
            buf.Append(AssociationStateString);
            buf.Append(" (state ");
            buf.Append(associateState);
            buf.Append(", subState ");
            buf.Append(associateSubState);
            buf.Append(")");
            buf.Append(SystemConstants.eol);

            // Each of these lines adds nothing when its byte is still 0xFF, so a normal
            // association prints no reject or abort lines.
            buf.Append(FilteredAndNamedInfoString("incoming Reject Result", incomingRejectResult, IncomingRejectResultString));
            buf.Append(FilteredAndNamedInfoString("incoming Reject Source", incomingRejectSource, IncomingRejectSourceString));
            buf.Append(FilteredAndNamedInfoString("incoming Reject Reason", incomingRejectReason, IncomingRejectReasonString));
            buf.Append(FilteredAndNamedInfoString("incoming Abort Source ", incomingAbortSource, IncomingAbortSourceString));
            buf.Append(FilteredAndNamedInfoString("incoming Abort Reason ", incomingAbortReason, IncomingAbortReasonString));
            buf.Append(FilteredAndNamedInfoString("outgoing Reject Result", outgoingRejectResult, OutgoingRejectResultString));
            buf.Append(FilteredAndNamedInfoString("outgoing Reject Source", outgoingRejectSource, OutgoingRejectSourceString));
            buf.Append(FilteredAndNamedInfoString("outgoing Reject Reason", outgoingRejectReason, OutgoingRejectReasonString));
            buf.Append(FilteredAndNamedInfoString("outgoing Abort Source ", outgoingAbortSource, OutgoingAbortSourceString));
            buf.Append(FilteredAndNamedInfoString("outgoing Abort Reason ", outgoingAbortReason, OutgoingAbortReasonString));

            buf.Append("    calledAETitle:                '");
            buf.Append(calledAETitle);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    callingAETitle:               '");
            buf.Append(callingAETitle);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    peerTCPIPAddressURL:          '");
            buf.Append(peerTCPIPAddressURL);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    peerHostName:                 '");
            buf.Append(peerHostName);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            // TLS details are shown only when tlsSecure is set; the end-of-line after the if/else
            // closes whichever branch ran.
            if (tlsSecure)
            {
                buf.Append("    TLS certificateName:          '");
                buf.Append(tlsCertificate);
                buf.Append("'");
                buf.Append(SystemConstants.eol);

                buf.Append("    TLS peer certificateName:     '");
                buf.Append(peerTlsCertificateName);
                buf.Append("'");
                buf.Append(SystemConstants.eol);

                buf.Append("    TLS encryption:               ");
                buf.Append(tlsEncryption ? "Yes" : "No");
                buf.Append(SystemConstants.eol);

                buf.Append("    TLS authentication:           ");
                buf.Append(tlsAuthentication ? "Yes" : "No");
            }
            else
            {
                buf.Append("    No TLS secure sockets configured");
            }
            buf.Append(SystemConstants.eol);


            {
                buf.Append("    acceptIllegalSCUSCPRoles:     ");
                buf.Append(acceptIllegalSCUSCPRoles);
                buf.Append(SystemConstants.eol);

                buf.Append("    logAllIllegalDICOM:           ");
                buf.Append(logAllIllegalDICOM);
                buf.Append(SystemConstants.eol);
            }

            buf.Append("    replyTimeout:                 ");
            buf.Append(replyTimeout);
            buf.Append(SystemConstants.eol);

            buf.Append("    Dicom ARTIM:                  ");
            buf.Append(artTim);
            buf.Append(SystemConstants.eol);

            buf.Append("    Association Timeout SCU:       ");
            buf.Append(associationTimeoutSCU);
            buf.Append(SystemConstants.eol);

            buf.Append("    Association Timeout SCP:       ");
            buf.Append(associationTimeoutSCP);
            buf.Append(SystemConstants.eol);
	 

            buf.Append("    maxPduLength:                 ");
            buf.Append(maxPduLength);
            buf.Append(SystemConstants.eol);

            buf.Append("    peerMaxPduLength:             ");
            buf.Append(peerMaxPduLength);
            buf.Append(SystemConstants.eol);

            buf.Append("    maxOperationsInvoked:         ");
            buf.Append(maxOperationsInvoked);
            buf.Append(SystemConstants.eol);

            buf.Append("    maxOperationsPerformed:       ");
            buf.Append(maxOperationsPerformed);
            buf.Append(SystemConstants.eol);

            buf.Append("    applicationContextName:       '");
            buf.Append(applicationContextName);
            buf.Append("'");

            buf.Append(SystemConstants.eol);
            buf.Append("    implementationClassUID:       '");
            buf.Append(implementationClassUID);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    peerImplementationClassUID:   '");
            buf.Append(peerImplementationClassUID);
            buf.Append("'");
           
            buf.Append(SystemConstants.eol);
            buf.Append("    implementationVersionName:    '");
            buf.Append(implementationVersionName);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    peerImplementationVersionName:'");
            buf.Append(peerImplementationVersionName);
            buf.Append("'");
            buf.Append(SystemConstants.eol);

            buf.Append("    ===== presentationContexts =====");
            buf.Append(SystemConstants.eol);

            if (presentationContexts != null)
            {
                for (int i = 0; i < presentationContexts.Length; i++)
                {
                    PresentationContext presentationContext = (PresentationContext) presentationContexts[i];

                    buf.Append(presentationContext.ToString());
                }
            }

            // Same rejected-context test as AssociationSummary: the arrays differ in length only
            // after the accepted subset has been split off.
            if (presentationContexts != null && allPresentationContexts != null && presentationContexts.Length != allPresentationContexts.Length)
            {
                buf.Append("    ===== Rejected presentationContexts =====");
                buf.Append(SystemConstants.eol);

                for (int i = 0; i < allPresentationContexts.Length; i++)
                {
                    PresentationContext presentationContext = (PresentationContext) allPresentationContexts[i];

                    if (!presentationContext.IsAccepted)
                    {
                        buf.Append(presentationContext.ToString());
                    }
                }
            }

            return buf.ToString();
        }

        /// <summary>
        /// Renders a code as its number followed by ": " and its table entry when the code indexes
        /// the table. If it does not and the code is 0xFF, it adds " (field never filled)"; any
        /// other code is printed as the bare number. Example: with a three-entry table, 2 gives "2:
        /// " plus the third entry, and 7 gives just "7".
        /// </summary>
        String InfoString(Byte val, String[] descriptiveStrings)
        {
            StringBuilder buf;

            buf = new StringBuilder();

            buf.Append(val);

            if (val >= 0 && val < descriptiveStrings.Length)
            {
                buf.Append(": ");
                buf.Append(descriptiveStrings[val]);
            }
            else if (val == 0xFF)
            {
                buf.Append(" (field never filled)");
            }

            return buf.ToString();
        }

        /// <summary>
        /// Returns an indented "name: text" line, or an empty string when the raw byte is 0xFF. The
        /// description is computed by the caller before this check.
        /// </summary>
        String FilteredAndNamedInfoString(String name, Byte val, String descriptiveString)
        {
            StringBuilder buf;

            // zero is a legitimate value for now
            if (val == 0xFF)
            {
                return "";
            }

            buf = new StringBuilder();

            buf.Append("        ");
            buf.Append(name);
            buf.Append(": ");
            buf.Append(descriptiveString);
            buf.Append(SystemConstants.eol);

            return buf.ToString();
        }

        public virtual int ARTIMValue
        {
            set { artTim = value; }
            get { return artTim; }
        }

        public virtual int ReplyTimeout
        {
            set { replyTimeout = value; }
            get { return replyTimeout; }
        }

        /// <summary>
        /// Resolves the timeout to use. A positive specific value wins; otherwise a positive
        /// replyTimeout is used; otherwise -1. Example: specific -1 with reply 300 gives 300,
        /// specific 30 gives 30, and specific 0 with reply 0 gives -1.
        /// </summary>
        public virtual int SpecificReplyTimeout
        {
            set { specificReplyTimeout = value; }
            get 
            {
                if (specificReplyTimeout > 0)
                {
                    return specificReplyTimeout;                    
                }

                if (replyTimeout <= 0)
                {
                    return -1;
                }

                return replyTimeout; 
            }
        }

        public virtual int AssociationTimeoutSCU
        {
            set { associationTimeoutSCU = value; }
            get { return associationTimeoutSCU; }
        }

        public virtual int AssociationTimeoutSCP
        {
            set { associationTimeoutSCP = value; }
            get { return associationTimeoutSCP; }
        }

        /// <summary>
        /// Stores both values without validation; they must be valid indexes into the state string
        /// tables, or AssociationStateString will throw.
        /// </summary>
        public virtual void SetAssociationState(int state, int subState)
        {
            associateState = state;
            associateSubState = subState;
        }

        //-------- IDICOM'AssociateRequest' detail interface

        public virtual String AssociationID
        {
            get { return associationID; }
        }

        public virtual int GetAssociationState()
        {
            return associateState;
        }

        public virtual int AssociationSubState
        {
            get { return associateSubState; }
        }

        /// <summary>
        /// Looks up the state name and appends the sub-state name in parentheses only when the
        /// sub-state is not zero. Out-of-range values throw IndexOutOfRangeException.
        /// </summary>
        public virtual String AssociationStateString
        {
            get
            {
                String s;

                s = DICOMAssociationStateConstants.assocStateStrings[associateState];

                if (associateSubState != 0)
                    s += " (" + DICOMAssociationStateConstants.assocSubstateStrings[associateSubState] + ")";

                return s;
            }
        }

        /// <summary>
        /// Counts as associated only in the established state and in the state after a data
        /// transfer PDU was received.
        /// </summary>
        public virtual bool IsAssociated
        {
            get
            {
                return associateState == ((int) DICOMAssociationStateConstants.AR2AssociationEstablished) ||
                       associateState == ((int) DICOMAssociationStateConstants.AR7DataTransferPDUReceived);
            }
        }

        /// <summary>
        /// Trims on set so that space-padded AE titles match unpadded ones; null is kept as null.
        /// </summary>
        public virtual String CalledAETitle
        {
            set
            {
                if (value != null)
                    calledAETitle = value.Trim();
                else
                    calledAETitle = null;
            }

            get { return calledAETitle; }
        }

        public virtual String CallingAETitle
        {
            set
            {
                if (value != null)
                    callingAETitle = value.Trim();
                else
                    callingAETitle = null;
            }

            get { return callingAETitle; }
        }

        /// <summary>
        /// As acceptor the peer is the one that called us, so the calling title is returned; as
        /// requestor the peer is the called entity.
        /// </summary>
        public virtual String PeerAETitle
        {
            get { return isAssociationAcceptor ? callingAETitle : calledAETitle; }
        }

        public virtual bool IsAssociationAcceptor
        {
            set { isAssociationAcceptor = value; }

            get { return isAssociationAcceptor; }
        }

        /// <summary>
        /// Reads/writes slot <c>{presentationContexts}</c> 
        /// ensures that presentation contexts are sorted in upward order on 'id'.
        /// </summary>
        public virtual IPresentationContext[] PresentationContexts
        {
            // Stores the caller's array reference and sorts it in place, so the caller sees the
            // reordered array too. Until AcceptProcessingCompleted runs, both fields alias the
            // same array. A null value throws during the sortedness check.
            set
            {
                presentationContexts = value;

                EnsureSortedOnPresentationContextId();

                allPresentationContexts = presentationContexts;
            }

            get { return presentationContexts; }
        }



        /// <summary>
        /// All presentation contexts, accepted and rejected.
        /// <remarks>
        /// For communication to/from peer normal use should restrict
        /// to working with accepted presentation contexts.
        /// </remarks>
        /// </summary>
        public virtual IPresentationContext[] AllPresentationContexts
        {
            get { return allPresentationContexts; }
        }

        /// <summary>
        /// A negative value becomes Int32.MaxValue. Zero becomes Int32.MaxValue only when
        /// formallyRightMaxPDU is set and is stored as 0 otherwise. Example: -5 gives 2147483647,
        /// and 16384 is kept as is.
        /// </summary>
        public virtual int MaxDataPDULength
        {
            set
            {
                if (((value == 0) && formallyRightMaxPDU) || (value < 0))
                    maxPduLength = Int32.MaxValue;
                else
                    maxPduLength = value;
            }

            get { return maxPduLength; }
        }

        /// <summary>
        /// Same mapping as MaxDataPDULength, applied to the peer's limit.
        /// </summary>
        public virtual int PeerMaxDataPDULength
        {
            set
            {
                if (((value == 0) && formallyRightMaxPDU) || (value < 0))
                    peerMaxPduLength = Int32.MaxValue;
                else
                    peerMaxPduLength = value;
            }

            get { return peerMaxPduLength; }
        }

        /// <summary>
        /// The string setters below trim surrounding spaces and keep null as null, so values stay
        /// comparable however they were padded.
        /// </summary>
        public virtual String ApplicationContextName
        {
            set
            {
                if (value != null)
                    applicationContextName = value.Trim();
                else
                    applicationContextName = null;
            }

            get { return applicationContextName; }
        }

        public virtual String ImplementationClassUID
        {
            set
            {
                if (value != null)
                    implementationClassUID = value.Trim();
                else
                    implementationClassUID = null;
            }

            get { return implementationClassUID; }
        }

        public virtual String ImplementationVersionName
        {
            set
            {
                if (value != null)
                    implementationVersionName = value.Trim();
                else
                    implementationVersionName = null;
            }

            get { return implementationVersionName; }
        }

        public virtual String PeerImplementationClassUID
        {
            set
            {
                if (value != null)
                    peerImplementationClassUID = value.Trim();
                else
                    peerImplementationClassUID = null;
            }

            get { return peerImplementationClassUID; }
        }

        public virtual String PeerImplementationVersionName
        {
            set
            {
                if (value != null)
                    peerImplementationVersionName = value.Trim();
                else
                    peerImplementationVersionName = null;
            }

            get { return peerImplementationVersionName; }
        }

        /// <summary>
        /// Only stored and shown in the dump here; other layers read the flag.
        /// </summary>
        public bool AcceptIllegalSCUSCPRoles
        {
            set { acceptIllegalSCUSCPRoles = value; }

            get { return acceptIllegalSCUSCPRoles; }
        }

        public bool LogAllIllegalDICOM
        {
            set { logAllIllegalDICOM = value; }

            get { return logAllIllegalDICOM; }
        }

        public virtual Int16 MaxOperationsInvoked
        {
            set { maxOperationsInvoked = value; }

            get { return maxOperationsInvoked; }
        }

        public virtual Int16 MaxOperationsPerformed
        {
            set { maxOperationsPerformed = value; }

            get {
                return maxOperationsPerformed; 
            }
        }

        public virtual String TCPIPAddressURL
        {
            set
            {
                if (value != null)
                    peerTCPIPAddressURL = value.Trim();
                else
                    peerTCPIPAddressURL = null;
            }

            get { return peerTCPIPAddressURL; }
        }

        public virtual String PeerHostName
        {
            set
            {
                if (value != null)
                    peerHostName = value.Trim();
                else
                    peerHostName = null;
            }

            get { return peerHostName; }
        }

        /// <summary>
        /// The TLS string and flag properties store values as given, with no trimming.
        /// </summary>
        public virtual String TLSCertificate
        {
            set { tlsCertificate = value; }

            get { return tlsCertificate; }
        }

        public virtual String PeerTLSCertificateName
        {
            set { peerTlsCertificateName = value; }

            get { return peerTlsCertificateName; }
        }

        public virtual Boolean TLSSecure
        {
            set { tlsSecure = value; }

            get { return tlsSecure; }
        }

        public virtual Boolean TLSEncryption
        {
            set { tlsEncryption = value; }

            get { return tlsEncryption; }
        }

        public virtual Boolean TLSAuthentication
        {
            set { tlsAuthentication = value; }

            get { return tlsAuthentication; }
        }

        public virtual Byte IncomingRejectResult
        {
            set { incomingRejectResult = value; }

            get { return incomingRejectResult; }
        }

        /// <summary>
        /// The numeric code plus its name from the reject result table, or a never-filled note when
        /// still 0xFF.
        /// </summary>
        public virtual String IncomingRejectResultString
        {
            get
            {
                return InfoString(incomingRejectResult,
                                  DICOMUpperLayerConstants.rejectResultStrings);
            }
        }

        public virtual Byte IncomingRejectSource
        {
            set { incomingRejectSource = value; }

            get { return incomingRejectSource; }
        }

        public virtual String IncomingRejectSourceString
        {
            get
            {
                return InfoString(incomingRejectSource,
                                  DICOMUpperLayerConstants.rejectSourceStrings);
            }
        }

        public virtual Byte IncomingRejectReason
        {
            set { incomingRejectReason = value; }

            get { return incomingRejectReason; }
        }

        /// <summary>
        /// Reason codes are looked up in the table that belongs to the reject source. When the
        /// source is outside that table, including the unset 0xFF, a one-entry table is used
        /// instead. Example: source 0xFF with reason 0 gives "0: FIELD_NEVER_FILLED"; with reason
        /// 0xFF the never-filled note is printed.
        /// </summary>
        public virtual String IncomingRejectReasonString
        {
            get
            {
                return
                    incomingRejectSource >= 0 &&
                    incomingRejectSource < DICOMUpperLayerConstants.rejectReasonStringsForSource.Length
                        ? InfoString(incomingRejectReason,
                                     DICOMUpperLayerConstants.rejectReasonStringsForSource[incomingRejectSource])
                        : InfoString(incomingRejectReason, new string[] {"FIELD_NEVER_FILLED"});
            }
        }

        public virtual Byte IncomingAbortSource
        {
            set { incomingAbortSource = value; }

            get { return incomingAbortSource; }
        }

        public virtual String IncomingAbortSourceString
        {
            get
            {
                return InfoString(incomingAbortSource,
                                  DICOMUpperLayerConstants.abortSourceStrings);
            }
        }

        public virtual Byte IncomingAbortReason
        {
            set { incomingAbortReason = value; }

            get { return incomingAbortReason; }
        }

        public virtual String IncomingAbortReasonString
        {
            get
            {
                return InfoString(incomingAbortReason,
                                  DICOMUpperLayerConstants.abortReasonStrings);
            }
        }

        public virtual Byte OutgoingRejectResult
        {
            set { outgoingRejectResult = value; }

            get { return outgoingRejectResult; }
        }

        public virtual String OutgoingRejectResultString
        {
            get
            {
                return InfoString(outgoingRejectResult,
                                  DICOMUpperLayerConstants.rejectResultStrings);
            }
        }

        public virtual Byte OutgoingRejectSource
        {
            set { outgoingRejectSource = value; }

            get { return outgoingRejectSource; }
        }

        public virtual String OutgoingRejectSourceString
        {
            get
            {
                return InfoString(outgoingRejectSource,
                                  DICOMUpperLayerConstants.rejectSourceStrings);
            }
        }

        public virtual Byte OutgoingRejectReason
        {
            set { outgoingRejectReason = value; }

            get { return outgoingRejectReason; }
        }

        /// <summary>
        /// Same source-dependent reason lookup as IncomingRejectReasonString, applied to the
        /// outgoing codes.
        /// </summary>
        public virtual String OutgoingRejectReasonString
        {
            get
            {
                return
                    outgoingRejectSource >= 0 &&
                    outgoingRejectSource < DICOMUpperLayerConstants.rejectReasonStringsForSource.Length
                        ? InfoString(outgoingRejectReason,
                                     DICOMUpperLayerConstants.rejectReasonStringsForSource[outgoingRejectSource])
                        : InfoString(outgoingRejectReason, new string[] {"FIELD_NEVER_FILLED"});
            }
        }

        public virtual Byte OutgoingAbortSource
        {
            set { outgoingAbortSource = value; }

            get { return outgoingAbortSource; }
        }

        public virtual String OutgoingAbortSourceString
        {
            get
            {
                return InfoString(outgoingAbortSource,
                                  DICOMUpperLayerConstants.abortSourceStrings);
            }
        }

        public virtual Byte OutgoingAbortReason
        {
            set { outgoingAbortReason = value; }

            get { return outgoingAbortReason; }
        }

        public virtual String OutgoingAbortReasonString
        {
            get
            {
                return InfoString(outgoingAbortReason,
                                  DICOMUpperLayerConstants.abortReasonStrings);
            }
        }

        //------------- runtime utilities
        
        public virtual String GetTransferSyntaxUID(int presentationContextId)
        {
            // Cache hit only for a non-zero id matching the last lookup, so the initial value 0
            // can never return the empty cache.
            if (cachePresentationContextId == presentationContextId && cachePresentationContextId != 0)
                return cacheTransferSyntax;

            // Searches presentationContexts, which holds only accepted contexts once
            // AcceptProcessingCompleted has run. It throws NullReferenceException if no contexts
            // were ever set.
            for (int i = 0; i < presentationContexts.Length; i++)
            {
                int thisDcmPresentationContextId = presentationContexts[i].PresentationCxtId;
                if (thisDcmPresentationContextId == presentationContextId)
                {
                    // Fills all three cache fields, so a following GetPresentationContextId for
                    // the same SOP class UID is answered from the cache.
                    cachePresentationContextId = presentationContextId;
                    cacheTransferSyntax = presentationContexts[i].AcceptedTransferSyntax;
                    cacheSOPClassUID = presentationContexts[i].AbstractSyntax; 

                    return cacheTransferSyntax;
                }
            }

            // An id not found among the contexts is reported as not negotiated instead of
            // returning null.
            throw new DICOMException("PresentationContextId " + presentationContextId + " was not negotiated.");
        }
        /// <summary>
        /// Resolves the UID, which may throw for an unknown id, and builds a new transfer syntax
        /// object on every call.
        /// </summary>
        public virtual IDICOMTransferSyntax GetTransferSyntax(int presentationContextId)
        {
            String _transferSyntaxUID = GetTransferSyntaxUID(presentationContextId);

            IDICOMTransferSyntax _DICOMTransferSyntax = new DICOMTransferSyntax();
            _DICOMTransferSyntax.InitFromUID(_transferSyntaxUID);

            return _DICOMTransferSyntax;
        }

        // throws if the sop class uid was not negotiated.
        public virtual int GetPresentationContextId(String SOPClassUID)
        {
            // The cache compares the argument exactly as given, untrimmed, because the untrimmed
            // argument is what gets cached below.
            if (cacheSOPClassUID != null && SOPClassUID.CompareTo(cacheSOPClassUID) == 0)
                return cachePresentationContextId;

            // Matching uses the trimmed UID; a null argument throws NullReferenceException here or
            // in the cache comparison.
            String inId = SOPClassUID.Trim();

            
            // First pass looks for an exact abstract syntax match. Contexts are in ascending id
            // order, so the lowest matching id wins.
            for (int i = 0; i < presentationContexts.Length; i++)
            {
                String aSyn = presentationContexts[i].AbstractSyntax;
                if (inId.CompareTo(aSyn) == 0)
                {
                    cacheTransferSyntax = presentationContexts[i].AcceptedTransferSyntax;
                    cachePresentationContextId = presentationContexts[i].PresentationCxtId;
                    cacheSOPClassUID = SOPClassUID;

                    return cachePresentationContextId;
                }
            }

            if (metaSOPClassHelper == null)
            {
                metaSOPClassHelper = new DICOMMetaSOPClasses();
            }

            // Second pass accepts a context whose abstract syntax is a meta SOP class containing
            // the requested SOP class, again taking the lowest id.
            for (int i = 0; i < presentationContexts.Length; i++)
            {
                String aSyn = presentationContexts[i].AbstractSyntax;
                if (metaSOPClassHelper.MetaSOPClassContainsSOPClass(aSyn, inId))
                {
                    cacheTransferSyntax = presentationContexts[i].AcceptedTransferSyntax;
                    cachePresentationContextId = presentationContexts[i].PresentationCxtId;
                    cacheSOPClassUID = SOPClassUID;

                    return cachePresentationContextId;
                }
            }
        

            // did not find
            throw new DICOMException("SOPClassUID " + SOPClassUID + " was not negotiated.");
        }


        /// <summary>
        /// Lets each context finish its own accept processing. It then keeps the full array in
        /// allPresentationContexts and rebuilds presentationContexts with only the accepted
        /// contexts, in the same order. Run it once per negotiation: a second call would start from
        /// the accepted subset and overwrite the full list with it.
        /// </summary>
        internal void AcceptProcessingCompleted()
        {
            int nAcceptedContexts = 0;

            int i;
            PresentationContext presentationContext;
            for (i = 0; i < presentationContexts.Length; i++)
            {
                presentationContext = (PresentationContext) presentationContexts[i];

                // IsAccepted is read only after the context's own completion step has run.
                presentationContext.AcceptProcessingCompleted();

                if (presentationContexts[i].IsAccepted)
                    nAcceptedContexts++;
            }

            // transfer accepted to general purpose storage
            allPresentationContexts = presentationContexts;

            // create accepted only storage 
            presentationContexts = new IPresentationContext[nAcceptedContexts];

            // traverse accepted contexts and copy to accepted only storage, 
            int j = 0;
            // j walks the new array while i walks the full one; j ends equal to nAcceptedContexts,
            // so every slot is filled.
            for (i = 0; i < allPresentationContexts.Length; i++)
            {
                if (allPresentationContexts[i].IsAccepted)
                    presentationContexts[j++] = allPresentationContexts[i];
            }
        }


        /// <summary>
        /// Sorts the presentation contexts between the given bounds on their id.
        /// </summary>
        /// <param name="l"></param>
        /// <param name="r"></param>
        void QuickSorter(int l, int r)
        {
            int i = l;
            int j = r;
            int key;
            IPresentationContext swap;

            key = presentationContexts[(l + r)/2].PresentationCxtId;
            while (i <= j)
            {
                while (presentationContexts[i].PresentationCxtId < key)
                    i++;

                while (presentationContexts[j].PresentationCxtId > key)
                    j--;

                // When the scans meet on the same element, which equals the key, both indexes step
                // past it so the loop ends and the two partitions do not overlap.
                if (i < j)
                {
                    swap = presentationContexts[i];
                    presentationContexts[i] = presentationContexts[j];
                    presentationContexts[j] = swap;
                    i++;
                    j--;
                }
                else if (i == j)
                {
                    i++;
                    j--;
                }
            }

            // Recurse only into partitions with at least two elements.
            if (l < j)
                QuickSorter(l, j);
            if (i < r)
                QuickSorter(i, r);
        }

        /// <summary>
        /// Makes one pass checking that ids never decrease and sorts only when one does. Equal
        /// neighbours count as sorted. An empty array stays marked sorted, so QuickSorter is never
        /// called with r = -1.
        /// </summary>
        void EnsureSortedOnPresentationContextId()
        {
            bool sorted = true;

            int presentationContextId;
            // -1 is below any id, so the first context can never mark the array unsorted.
            int previousPresentationContextId = -1;

      		{
			     foreach (IPresentationContext contexts in presentationContexts)
                 {
                     presentationContextId = contexts.PresentationCxtId;

                     if (previousPresentationContextId > presentationContextId)
                         sorted = false;

                     previousPresentationContextId = presentationContextId;
                  }
            }

            if (!sorted)
            {
                // quicksort
                QuickSorter(0, presentationContexts.Length - 1);
            }
        }

        /// <summary>
        /// Turns this descriptor, which holds the acceptor's configured contexts, into the
        /// negotiated acceptor view of the original request. Peer identity, state, TLS settings and
        /// the application context name are copied from the request, and isAssociationAcceptor is
        /// forced true. This side's maxPduLength, its own implementation identifiers and its
        /// operation counts are kept.
        /// </summary>
        internal void IntersectWith(IDICOMAssociateDescriptor originalRequest)
        {
            // Cast to the concrete type to read its private fields; another
            // IDICOMAssociateDescriptor implementation throws InvalidCastException.
            DICOMAssociateDescriptor theOriginalRequest = (DICOMAssociateDescriptor) originalRequest;

            IPresentationContext[] generalPurposeStorage;

            associateState = theOriginalRequest.associateState;
            associateSubState = theOriginalRequest.associateSubState;

            peerMaxPduLength = theOriginalRequest.peerMaxPduLength;

            calledAETitle = theOriginalRequest.calledAETitle;
            callingAETitle = theOriginalRequest.callingAETitle;
            isAssociationAcceptor = true;

            peerImplementationVersionName = theOriginalRequest.peerImplementationVersionName;
            peerImplementationClassUID = theOriginalRequest.peerImplementationClassUID;

            applicationContextName = theOriginalRequest.applicationContextName;

            peerTCPIPAddressURL = theOriginalRequest.peerTCPIPAddressURL;
            tlsSecure = theOriginalRequest.tlsSecure;
            tlsCertificate = theOriginalRequest.tlsCertificate;
            peerTlsCertificateName = theOriginalRequest.peerTlsCertificateName;
            tlsEncryption = theOriginalRequest.tlsEncryption;
            tlsAuthentication = theOriginalRequest.tlsAuthentication;

            int acceptorOperationsInvoked = maxOperationsInvoked;
            int acceptorOperationsPerformed = maxOperationsPerformed;

            int requestorOperationsInvoked = theOriginalRequest.maxOperationsInvoked;
            int requestorOperationsPerformed = theOriginalRequest.maxOperationsPerformed;


            // A non-zero requested window requires a non-zero acceptor value that does not exceed
            // it. Example: requestor 3 with acceptor 5 throws, and acceptor 2 passes. A requestor
            // value of 0 skips the check. These checks run after the fields above were copied, so
            // a throw leaves them already overwritten.
            if (requestorOperationsInvoked != 0)
            {
                if (acceptorOperationsInvoked == 0 || acceptorOperationsInvoked > requestorOperationsInvoked)
                    throw new DICOMException("illegal AsyncOperations invoke value");
            }

            if (requestorOperationsPerformed != 0)
            {
                if (acceptorOperationsPerformed == 0 || acceptorOperationsPerformed > requestorOperationsPerformed)
                    throw new DICOMException("illegal AsyncOperations perform value");
            }

            // do the work of checking intersection for matching ids
            // storage disposal: acceptor: presentationContexts (of IPresentationContext type[])
            //                   requester: allPresentationContexts (of IPresentationContext type[])
            generalPurposeStorage = presentationContexts;

            // Takes over the request's array references rather than copies, so the intersection
            // below changes the request's context objects as well.
            allPresentationContexts = theOriginalRequest.allPresentationContexts;
            presentationContexts = theOriginalRequest.presentationContexts;

            // Each requested context intersects itself with the acceptor's own contexts, held in
            // generalPurposeStorage.
            for (int i = 0; i < presentationContexts.Length; i++)
            {
                PresentationContext presentationContext = (PresentationContext) presentationContexts[i];

                presentationContext.IntersectWith(generalPurposeStorage);
            }

        }
    }
}
