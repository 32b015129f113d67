/*
 * Turns error codes from DICOM requests, association rejections, export jobs and socket and TLS
 * exceptions into log events with description and resolution parameters. The SCU, SCP and
 * association methods write the chosen event straight to the session table through
 * SessionStoreUtils.AddMessageToSessionTable. GetErrorAndResolution and the GetErrorDetails
 * overloads only hand the event and parameter arrays back through out parameters, so the caller
 * records them. IsDicomWarning and IsDicomFailure classify raw status words by bit masks.
 * ResolveTextViaResourceManager looks text up through a text manager that is created lazily and
 * then shared by every caller.
 */
#region Usings

using System;
using System.Net.Sockets;
using Zentevik.EvvaVex.Private.Base.Tls;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.ResourceManager;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class ConnectivityErrorSupport
    {
        /// <summary>
        /// Shared by all threads and callers; it stays null until the first
        /// ResolveTextViaResourceManager call with non-null text, and is then created once under
        /// the lock and never replaced.
        /// </summary>
        static ITextManager textManager;

        /// <summary>
        /// Update the session table with error description and resolution details.
        /// </summary>
        /// <param name="errorCode">Indicates the Dicom Error Code</param>
        /// <param name="sessionStoreID">SessionID for adding message</param>
        /// <param name="kindOfMsg">NetworkActions.Working/NetworkActions.Confirm</param>
        public static void UpdateSessionTableWithErrorMessageSCU(ushort errorCode, string sessionStoreID, int kindOfMsg)
        {
            BaseLogEvent logEvent = LogEvent.genericError;
            string[] descriptionParams = null;
            string[] resolutionParams = null;
            // Codes 0xA700 to 0xA702 share one event. Any unlisted code falls to genericError with
            // its decimal value as the only description parameter, for example 0xA122 gives
            // "41250". resolutionParams stays null on every path.
            switch (errorCode)
            {
                case 0xA700:
                case 0xA701:
                case 0xA702:
                    logEvent = LogEvent.noResources;
                    break;
                case 0xA900:
                    logEvent = LogEvent.findNoSOP;
                    break;
                case 0xC000:
                    logEvent = LogEvent.findCantProcess;
                    break;
                case 0xFE00:
                    logEvent = LogEvent.remoteCancelled;
                    break;
                case 0xA801:
                    logEvent = LogEvent.moveDestUnknown;
                    break;
                default:
                    logEvent = LogEvent.genericError;
                    descriptionParams = new string[] { errorCode.ToString() };
                    break;
            }
            // This overload carries no literal error description and no error tags, unlike the SCP
            // and association methods.
            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, logEvent, descriptionParams, resolutionParams, kindOfMsg);
        }

        /// <summary>
        /// Records an association rejection. Only reasons 3 and 7 get their own events, and every
        /// other value gets the generic association event. aeTitle is always the only resolution
        /// parameter, descriptionParams stays null, and only reason 7 attaches an error tag.
        /// </summary>
        public static void UpdateSessionTableWithAssociationErrorDetailsSCU(byte rejectReason, string aeTitle, string sessionStoreID, int kindOfMsg)
        {
            BaseLogEvent logEvent;
            string[] descriptionParams = null;
            string[] resolutionParams = null;
            string errorDescription;
            uint[] errorTags = null;

            switch (rejectReason)
            {
                case 3:
                    logEvent = LogEvent.rejectBadCallingAET;
                    resolutionParams = new string[] { aeTitle };
                    errorDescription = "Network destination does not recognize local system";
                    break;
                case 7:
                    logEvent = LogEvent.rejectBadCalledAET;
                    resolutionParams = new string[] { aeTitle };
                    errorDescription = "Network destination not correctly configured";
                    errorTags = new uint[] {805376040};
                    break;
                default:
                    logEvent = LogEvent.associationError;
                    errorDescription = "Network destination refused the DICOM Connection";
                    resolutionParams = new string[] { aeTitle };
                    break;
            }

            // Uses the longer overload, which also takes the English description text and the tag
            // array, null for every reason except 7.
            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, logEvent, descriptionParams, resolutionParams, errorDescription, errorTags, kindOfMsg);
        }

        /// <summary>
        /// Update the session table with error description and resolution details.
        /// </summary>
        /// <param name="errorCode">Indicates the Dicom Error Code</param>
        /// <param name="sessionStoreID">SessionID for adding message</param>
        /// <param name="kindOfMsg">NetworkActions.Working/NetworkActions.Confirm</param>
        public static void UpdateSessionTableWithErrorMessageSCP(ushort errorCode, string sessionStoreID, int kindOfMsg)
        {
            BaseLogEvent logEvent = LogEvent.genericError;
            string[] descriptionParams = null;
            string[] resolutionParams = null;
            string errorDescription = string.Empty;
            // Groups the codes the same way as the SCU method but picks the Remote events. Literal
            // description text is added only for 0xC000, 0xFE00, 0xA801 and unlisted codes. The
            // 0xA7xx group and 0xA900 keep the empty string. Unlisted codes also pass their
            // decimal value as a description parameter.
            switch (errorCode)
            {
                case 0xA700:
                case 0xA701:
                case 0xA702:
                    logEvent = LogEvent.noResourcesRemote;
                    break;
                case 0xA900:
                    logEvent = LogEvent.findNoSOPRemote;
                    break;
                case 0xC000:
                    logEvent = LogEvent.findCantProcessRemote;
                    errorDescription = "Network destination refused request";
                    break;
                case 0xFE00:
                    logEvent = LogEvent.remoteCancelledRemote;
                    errorDescription = "Local System cancelled the DICOM request";
                    break;
                case 0xA801:
                    logEvent = LogEvent.moveDestUnknownRemote;
                    errorDescription = "Configure the correct local node on the remote system";
                    break;
                default:
                    logEvent = LogEvent.genericError;
                    descriptionParams = new string[] { errorCode.ToString() };
                    errorDescription = "DICOM error: Contact Zentevik IT HelpDesk";
                    break;
            }
            // No error tags are passed for SCP errors.
            SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, logEvent, descriptionParams, resolutionParams, errorDescription, null, kindOfMsg);
        }

        /// <summary>
        /// Update the session table with resolution and description
        /// </summary>
        /// <param name="errorCode"> Indicates the Error Code</param>
        /// <param name="subErrorCode"> Indicates the Sub Error Code</param>
        /// <param name="dataObject"> Indicates type of data object </param>
        public static void GetErrorAndResolution(int errorCode, int subErrorCode, string targetPath,
                                                         string sourcePath, string dataObject,
                                                         string jobType, out BaseLogEvent logEvent, out string[] descriptionParams, out string[] resolutionParams)
        {
            // Both arrays start null, so any case that does not set them hands null back to the
            // caller. logEvent is assigned in every branch, as the out parameter requires.
            descriptionParams = null;
            resolutionParams = null;
            // Any integer that matches none of the listed members, including values the enum does
            // not define, reaches the default branch.
            switch ((ExportStatusCodes.ErrorCodes)errorCode)
            {
                case ExportStatusCodes.ErrorCodes.MEDIA_WRITE_PROTECTED:
                    logEvent = LogEvent.MediaWriteProtected;
                    descriptionParams = new string[] { targetPath };
                    break;
                case ExportStatusCodes.ErrorCodes.MEDIA_NO_SPACE:
                    logEvent = LogEvent.MediaNoSpace;
                    descriptionParams = new string[] { targetPath };
                    break;
                case ExportStatusCodes.ErrorCodes.DATA_READ_FAILURE:
                case ExportStatusCodes.ErrorCodes.DATA_NOT_FOUND_ON_REPOSITORY:
                    logEvent = LogEvent.MediaBadData;
                    descriptionParams = new string[] { sourcePath };
                    break;
                case ExportStatusCodes.ErrorCodes.MEDIA_UNSUPPORTED_OBJECT:
                     logEvent = LogEvent.MediaUnsupportedObject;
                     descriptionParams = new string[] { dataObject, targetPath };
                     break;
                case ExportStatusCodes.ErrorCodes.DESTINIATION_ACCESS_FAILURE:
                    logEvent = LogEvent.MediaDeviceError;
                    break;
                case ExportStatusCodes.ErrorCodes.DEVICE_INFO_NOT_FOUND:
                    // jobType is compared by exact, case-sensitive string equality. Any other
                    // value, null included, takes the repository branch and reports sourcePath.
                    if (jobType == "ExportFile")
                    {
                        logEvent = LogEvent.MediaDeviceError;

                    }
                    else
                    {
                        logEvent = LogEvent.MediaRepositoryError;
                        descriptionParams = new string[] { sourcePath };
                    }
                    break;
                // Follows the same jobType split as DEVICE_INFO_NOT_FOUND, but the export-file
                // branch uses a different event.
                case ExportStatusCodes.ErrorCodes.STRUCTURE_ALREADY_EXISTS_ON_REPOSITORY:
                    if (jobType == "ExportFile")
                    {
                        logEvent = LogEvent.MediaUnknownExportFile;
                    }
                    else
                    {
                        logEvent = LogEvent.MediaRepositoryError;
                        descriptionParams = new string[] { sourcePath };
                    }
                    break;
                case ExportStatusCodes.ErrorCodes.REJECTED_DUE_TO_SAFETY_REASONS:
                    // Both branches pass targetPath and differ only in the event chosen for the
                    // safety sub-code.
                    if (subErrorCode == ExportStatusCodes.SubErrorCode.MEDIA_SAFETY_CHECK_FAILED)
                    {
                        logEvent = LogEvent.MediaRejectedSafety;
                        descriptionParams = new string[] { targetPath };
                    }
                    else
                    {
                        logEvent = LogEvent.MediaRejected;
                        descriptionParams = new string[] { targetPath };
                    }
                    break;
                case ExportStatusCodes.ErrorCodes.PROTOCOL_ERROR:

                    // Neither protocol branch sets any parameters.
                    if (subErrorCode == ExportStatusCodes.SubErrorCode.INVALID_MEDIUM_LOCATION)
                    {
                        logEvent = LogEvent.MediaProtocolErrorInvalidMedium;
                    }
                    else
                    {
                        logEvent = LogEvent.MediaProtocolError;
                    }
                    break;
                default:
                    logEvent = LogEvent.MediaRepositoryStoreError;
                    // Formats the code as uppercase hex without a prefix: 255 gives "FF" and -1
                    // gives "FFFFFFFF".
                    resolutionParams = new string[] { errorCode.ToString("X") };
                    break;
            }
        }

        /// <summary>
        /// Method to return the resolution text
        /// </summary>
        public static string GetResolutionText(int errorCode, int subErrorCode, string jobType)
        {
            // Stays null for PROTOCOL_ERROR with any other sub-code, so the method returns null in
            // that case.
            string logEventText = null;
            switch ((ExportStatusCodes.ErrorCodes)errorCode)
            {                
                case ExportStatusCodes.ErrorCodes.PROTOCOL_ERROR:

                    if (subErrorCode == ExportStatusCodes.SubErrorCode.INVALID_MEDIUM_LOCATION)
                        logEventText =
                           "Back up the data on the storage device and then delete it.  Try to export the data again, or export it to a different repository.";
                    break;
                default:
                    // For example, errorCode 31 gives "...Error Code 0X1F during Execution...".
                    // Every code other than PROTOCOL_ERROR gets this text, whatever its sub-code.
                    logEventText ="An error occured with Error Code 0X" + errorCode.ToString("X") + " during Execution. Contact the Zentevik helpdesk.";
                    break;
            }
            return logEventText;
        }

        /// <summary>
        /// Method to determine if the returned DICOM error status indicates a DICOM warning
        /// </summary>
        public static bool IsDicomWarning(ushort status)
        {
            // True when the high nibble is 0xB, for example 0xB000 or 0xB007, or for status
            // 0x0001.
            if ((status & 0xF000) == 0xB000 || status == 0x0001)
                return true;
            else return false;              
        }

        /// <summary>
        /// Method to determine if the returned DICOM error status indicates a DICOM failure
        /// </summary>
        public static bool IsDicomFailure(ushort status)
        {
            // Each test is true when the masked high bits equal its range. For example, 0xA700 matches the
            // 0xA000 test and 0xC000 matches the first.
            if ((status & 0xF000) == 0xC000 || (status & 0xF000) == 0xA000 ||
                (status & 0xFF00) == 0x0100 || (status & 0xFF00) == 0x0200)
                return true;
            else return false;             
        }

        /// <summary>
        /// resolve using resource manager
        /// </summary>
        public static string ResolveTextViaResourceManager(string text)
        {
            // A null text returns null without creating the text manager.
            string resolvedText = null;

            if (text != null)
            {
                // Double-checked creation. The outer test skips the lock once the manager exists,
                // and the inner test stops a second thread that passed the outer test at the same
                // time from creating another instance.
                if (textManager == null)
                {
                    lock (typeof(ConnectivityErrorSupport))
                    {
                        if (textManager == null)
                            textManager = (ITextManager) Broker.CreateInstance("TextManager", "DEFAULT");
                    }
                }
                // Whatever GetText returns for the key is passed straight back.
                resolvedText = textManager.GetText(text);
            }
            return resolvedText;
        }

        /// <summary>
        /// Method to retrieve error tags for socket exceptions
        /// </summary>
        public static uint[] GetErrorTags(SocketException socketException) 
        {
            uint[] tags = null;
            // ErrorCode is compared with SocketError values cast to int. The four listed errors
            // share a single tag and every other error gets three tags. The method always returns
            // a new non-null array.
            switch (socketException.ErrorCode) 
            {
                case (int)SocketError.AccessDenied :
                case (int)SocketError.ConnectionAborted :
                case (int)SocketError.TimedOut :
                case (int)SocketError.ConnectionRefused :
                    tags = new uint[] { 805376041 };
                    break;
                default :
                    tags = new uint[] { 805376048, 805376049, 805376041 } ;
                    break;
            }
            return tags;
        }

        /// <summary>
        /// Method to Generate 3Q Error Log from Kernel based on Exception handling
        /// </summary>
        public static void GetErrorDetails(TLSException tlsException,
										   out BaseLogEvent logEvent, out string[] descriptionParams,
                                           out string[] resolutionParams)
        {
            // The exception message is always the only description parameter and resolutionParams
            // is always null, so tlsException must not be null.
            descriptionParams = new String[]{tlsException.Message};
            resolutionParams = null;

            // Only the three listed Reason values get specific events. Any other reason gets the
            // generic TLS socket event.
            switch (tlsException.Reason)
            {
                case -255:
                    logEvent = LogEvent.tlsErrNegotiate;
                    break;
                case -208:
                    logEvent = LogEvent.tlsErrBadCertificate;
                    break;
                case -207:
                    logEvent = LogEvent.tlsErrCertificateNotFound;
                    break;
                default :
                    logEvent = LogEvent.tlsGenericSocket;
                break;
            }
            return;
        }

        /// <summary>
        /// Method to Generate 3Q Error Log from Kernel based on Exception handling
        /// </summary>
        public static void GetErrorDetails(TLSSocketException tlsSocketException,int port,
                                           out BaseLogEvent logEvent, out string[] descriptionParams,
                                           out string[] resolutionParams)
        {
            descriptionParams = null;
            resolutionParams = null;

            // Reason is matched against SocketError values cast to int and the literal -16. The
            // port goes into resolutionParams in decimal only for AccessDenied, ConnectionRefused
            // and ConnectionAborted. The exception message is passed only for -16 and unlisted
            // reasons, and every other case leaves descriptionParams null.
            switch (tlsSocketException.Reason)
            {
                case (int)SocketError.AccessDenied:
                    logEvent = LogEvent.tlsSocketAccess;
                    resolutionParams = new string[] { port.ToString() };
                    break;
                case (int)SocketError.WouldBlock:
                    logEvent = LogEvent.tlsSocketBlockedSocket;
                    break;
                case (int)SocketError.AddressAlreadyInUse:
                    logEvent = LogEvent.tlsSocketAddressInUse;
                    break;
                case (int)SocketError.ConnectionRefused:
                    logEvent = LogEvent.tlsSocketConRefused;
                    resolutionParams = new string[] { port.ToString() };
                    break;
                case (int)SocketError.HostUnreachable:
                    logEvent = LogEvent.tlsSocketHostUnreachable;
                    break;
                case (int)SocketError.AddressNotAvailable:
                    logEvent = LogEvent.tlsSocketInvalidAddress;
                    break;
                case (int)SocketError.ConnectionAborted:
                    logEvent = LogEvent.tlsSocketConAborted;
                    resolutionParams = new string[] { port.ToString() };
                    break;
                case (int)SocketError.TimedOut:
                    logEvent = LogEvent.tlsSocketTimedOut;
                    break;
                case (int)SocketError.NetworkDown:
                    logEvent = LogEvent.tlsSocketNetDown;
                    break;
                case -16:
                    logEvent = LogEvent.tlsInvalidSocket;
                    descriptionParams = new string[] { tlsSocketException.Message };
                    break;
                default:
                    logEvent = LogEvent.tlsGeneric;
                    descriptionParams = new String[] { tlsSocketException.Message };
                    break;
            }
            return;
        }

        /// <summary>
        /// Method to Generate 3Q Error Log from Kernel based on Exception handling
        /// </summary>
        public static void GetErrorDetails(TLSAuthException tlsAuthException,
                                           out BaseLogEvent logEvent, out string[] descriptionParams,
                                           out string[] resolutionParams)
        {
            // The message is always the only description parameter and resolutionParams is always
            // null, whatever the reason.
            descriptionParams = new String[] { tlsAuthException.Message };
            resolutionParams = null;

            // Reasons outside the listed negative values, for example -170, fall to
            // tlsErrAuthGeneric.
            switch (tlsAuthException.Reason)
            {
                case -254:
                    logEvent = LogEvent.tlsErrAuthentication;
                    break;
                case -173:
                    logEvent = LogEvent.tlsErrCertCnNoMatch;
                    break;
                case -175:
                    logEvent = LogEvent.tlsErrCertExpired;
                    break;
                case -174:
                    logEvent = LogEvent.tlsErrCertUntrustedRoot;
                    break;
                case -160:
                    logEvent = LogEvent.tlsErrAuthUsageWrong;
                    break;
                case -159:
                    logEvent = LogEvent.tlsErrAuthCertNotFound;
                    break;
                case -158:
                    logEvent = LogEvent.tlsErrAuthCertNotInChain;
                    break;
                case -157:
                    logEvent = LogEvent.tlsErrAuthCertNotInTrust;
                    break;
                case -156:
                    logEvent = LogEvent.tlsErrAuthSelfsigCertNotAllowed;
                    break;
                default:
                    logEvent = LogEvent.tlsErrAuthGeneric;
                    break;
            }
            return;
        }        
    }
}
