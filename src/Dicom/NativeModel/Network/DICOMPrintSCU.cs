/*
 * Drives a DICOM print job as a service class user over one reused connection. It opens an
 * association with a printer, then creates a film session, an optional presentation LUT and a film
 * box with N-CREATE. It fills the printer-created image and annotation boxes with N-SET, prints
 * with N-ACTION and later removes the objects with N-DELETE. Initialize must supply configuration
 * and dictionary before Associate, Page must be set before CreateAndPrintPage, and
 * DeletePageAfterPrint works on the objects the create steps kept in fields. A shared
 * printerStatus field is updated by N-GET printer queries and by N-EVENT-REPORT notifications from
 * the event daemon, and each print step returns quietly once that status is neither Normal nor
 * Warning.
 */
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using System;
using System.Collections;
using System.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Metrics;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Keeps the connection, the association bookkeeping and the wire objects of the current page
    /// in instance fields, so each page's objects replace those of the page before.
    /// </summary>
    public class DICOMPrintSCU : IDicomPrintSCU, IGetAcceptedAssociation, IThrottleConnection
    {
        /// <summary>
        /// Action type ID placed on the N-ACTION request in PrintAction.
        /// </summary>
        public const int DICOM_ACTION_PRINT = 1;

        /// <summary>
        /// Sent unchanged as the film session label of every film session created here; it is
        /// static, so all instances send the same text.
        /// </summary>
        private static String filmSessionLabel = "Example Imaging";

        /// <summary>
        /// Created in the constructor and reused for every Associate/Release cycle; the create,
        /// set, get, action and delete helpers and the event daemon all send over it.
        /// </summary>
        private IDICOMConnection connection;

        /// <summary>
        /// Configuration handed to Initialize; read for the associate descriptor, the list of SOP
        /// classes to propose and every per-command timeout.
        /// </summary>
        private IDataObject configurationData;

        private IDataDictionary dictionary;

        /// <summary>
        /// Delivers N-EVENT-REPORT messages from the connection; built by Associate after a
        /// successful association and interrupted and cleared by Release.
        /// </summary>
        private DICOMNEventDaemon nEventDaemon;

        /// <summary>
        /// Abstract syntaxes the printer accepted; stays null when nothing was accepted, which
        /// Associate treats as a failure.
        /// </summary>
        private OrderedCollection supportedSOPs;

        /// <summary>
        /// Every abstract syntax proposed, whether accepted or not.
        /// </summary>
        private IList proposedSOPs;

        /// <summary>
        /// Abstract syntaxes the printer turned down; null when none were rejected.
        /// </summary>
        private IList rejectedSOPs;

        /// <summary>
        /// Raised once the lists have been built from a descriptor that has presentation contexts;
        /// only Associate clears it, so the lists are built once per association.
        /// </summary>
        private bool assocInfoInitialized;

        /// <summary>
        /// Chosen at Initialize; selects the grayscale or color print meta SOP class, the image box
        /// object name and the image sequence tag.
        /// </summary>
        private bool grayScalePrint;

        /// <summary>
        /// Written as the presentation LUT shape by CreatePresentationLUTIOD.
        /// </summary>
        private String presentationLUTShape;

        /// <summary>
        /// Root of the page to print: its own attributes feed the film session, and its first child
        /// becomes pageBox.
        /// </summary>
        private IHierarchicalDataObject page;

        /// <summary>
        /// Assigned from the page's first child by CreateBasicFilmBoxIOD; its children are paired
        /// with image boxes by index, and SetAnnotationBoxes reads annotation content from it.
        /// </summary>
        private IHierarchicalDataObject pageBox;

        /// <summary>
        /// Kept after N-CREATE so the film box can reference it and DeleteBasicFilmSession can
        /// delete it.
        /// </summary>
        private IDataObject filmSessionIOD;

        /// <summary>
        /// Assigned only when the printer accepted the presentation LUT SOP class; when non-null,
        /// the film box gets a reference to it.
        /// </summary>
        private IDataObject presentationLUTIOD;

        /// <summary>
        /// Receives the image and annotation box references from the N-CREATE response;
        /// SetImageBoxes, SetAnnotationBoxes and PrintAction all read it.
        /// </summary>
        private IDataObject filmBoxIOD;

        /// <summary>
        /// Holds one of the kStatus constants; written by Associate, ReportPrinterStatus, Release
        /// and the event handler, and checked before every print and delete step.
        /// </summary>
        private int printerStatus;

        /// <summary>
        /// Printer status info from the latest WARNING event or WARNING N-GET response; cleared by
        /// the constructor and by Associate.
        /// </summary>
        private String lastWarningMessage;

        /// <summary>
        /// Status info from the latest warning or failure event, or from an N-GET response whose
        /// status is not NORMAL; exposed as PrinterStatusInfo.
        /// </summary>
        private string statusInfo;

        /// <summary>
        /// A new instance starts with status Normal, so the print steps run until a query or an
        /// event says otherwise.
        /// </summary>
        public DICOMPrintSCU()
        {
            connection = new DICOMMultiplexedNetworkConnection();
            printerStatus = kStatusNormal;
            lastWarningMessage = null;
        }

        /// <summary>
        /// Must run before Associate, because CreateAssociateDescriptor and every timeout lookup
        /// read configurationData; the connection gets the same configuration and dictionary
        /// through its own interfaces, reached here by casting.
        /// </summary>
        public void Initialize(IDataObject configData, IDataDictionary dict, bool printGreyScale,
                                       String printLutShape)
        {
            configurationData = configData;
            ((IConfiguration)connection).ConfigurationData = configData;
            dictionary = dict;
            ((ISetDictionary)connection).Dictionary = dict;
            grayScalePrint = printGreyScale;
            presentationLUTShape = printLutShape;
        }

        /// <summary>
        /// Must be set before CreateAndPrintPage: the film session reads its attributes and the
        /// film box takes its first child.
        /// </summary>
        public virtual IHierarchicalDataObject Page
        {
            get { return page; }
            set { page = value; }
        }

        /// <summary>
        /// True only when the connection's current associate descriptor exists and reports
        /// IsAssociated; a null descriptor counts as not associated.
        /// </summary>
        public virtual bool Associated
        {
            get
            {
                var associated = false;
                if (connection != null)
                {
                    IDICOMAssociateDescriptor associateDescr = ((IDICOMAssociate)connection).AssociateDescriptor;
                    if (associateDescr != null && associateDescr.IsAssociated)
                    {
                        associated = true;
                    }
                }
                return associated;
            }
        }

        /// <summary>
        /// Values kept in printerStatus and returned by PrinterStatus; only Normal (0) and Warning
        /// (5) let the print steps proceed.
        /// </summary>
        private const int kStatusNormal = 0;
        private const int kStatusAssociationNotEstd = 1;
        private const int kStatusPrinterNotAlive = 2;
        private const int kStatusReleaseTimedOut = 3;
        private const int kStatusNoCommonSOP = 4;
        private const int kStatusWarning = 5;
        private const int kStatusFailure = 6;
        private const int kStatusUnknown = 7;

        /// <summary>
        /// Values of the event type ID in an N-EVENT-REPORT request, dispatched in
        /// OnDICOMNEventReceived.
        /// </summary>
        private const ushort kEventTypeNormal = 1;
        private const ushort kEventTypeWarning = 2;
        private const ushort kEventTypeFailure = 3;

        /// <summary>
        /// Error codes set on FailException; Associate chooses among them by how the association
        /// failed.
        /// </summary>
        private const int kErrorCodeCommandFailure = 3;
        private const int kErrorCodeAssociationFailure = 4;
        private const int kErrorCodeMechanicalService = 6;
        private const int kErrorCodePrinterNotPresent = 0x1000;

        /// <summary>
        /// Sub error codes that tell association failures apart under the same error code.
        /// </summary>
        private const int kSubErrorCalledAETitleNotRecognized = 0x1010;
        private const int kSubErrorCallingAETitleNotRecognized = 0x1011;
        private const int kSubErrorNoCommonSopClass = 0x1012;
        private const int kSubErrorCannotConnect = 0x1013;

        /// <summary>
        /// Compared with the descriptor's reject reason, reject result and association sub-state
        /// after a failed Associate.
        /// </summary>
        private const byte kRejectReasonCallingAETitleNotRecognized = 3;
        private const byte kRejectReasonCalledAETitleNotRecognized = 7;
        private const byte kRejectResultTransient = 2;
        private const int kAssociationSubStateTimedOut = 9;
        private const int kAssociationSubStateConnectionRefused = 10;

        /// <summary>
        /// Response statuses that CheckDICOMPrintResponseStatus and the IOException handlers turn
        /// into NotEnoughResourcesException.
        /// </summary>
        private const ushort kResponseNoMemoryAvailable = 0xC601;
        private const ushort kResponseFilmBoxMemoryAllocation = 0xC602;
        private const ushort kResponseImageBoxMemoryAllocation = 0xC605;

        /// <summary>
        /// Command identifiers passed to SetCommandSpecificTimeout, so the connection's timeout is
        /// set for that command before the request is sent.
        /// </summary>
        private const uint kCommandNGet = 0x0110;
        private const uint kCommandNSet = 0x0120;
        private const uint kCommandNAction = 0x0130;
        private const uint kCommandNCreate = 0x0140;
        private const uint kCommandNDelete = 0x0150;

        /// <summary>
        /// DICOM UIDs for the print SOP classes, plus the printer SOP instance that N-GET queries;
        /// Associate requires the grayscale or the color print meta class to be accepted.
        /// </summary>
        private const string kBasicFilmSessionSopClass = "1.2.840.10008.5.1.1.1";
        private const string kBasicFilmBoxSopClass = "1.2.840.10008.5.1.1.2";
        private const string kGrayscalePrintMetaSopClass = "1.2.840.10008.5.1.1.9";
        private const string kPrinterSopClass = "1.2.840.10008.5.1.1.16";
        private const string kPrinterSopInstance = "1.2.840.10008.5.1.1.17";
        private const string kColorPrintMetaSopClass = "1.2.840.10008.5.1.1.18";
        private const string kPresentationLutSopClass = "1.2.840.10008.5.1.1.23";

        /// <summary>
        /// Configuration attribute that CreateAssociateDescriptor reads for the SOP classes to
        /// propose.
        /// </summary>
        private const uint kAvailableSopClassesConfigKey = 0x3007100B;

        /// <summary>
        /// DICOM attribute tags, with the group in the high 16 bits and the element in the low 16,
        /// used on the objects sent to and received from the printer.
        /// </summary>
        private const uint kEventTypeIdTag = 0x00001002;
        private const uint kReferencedSopClassUidTag = 0x00081150;
        private const uint kReferencedSopInstanceUidTag = 0x00081155;
        private const uint kSamplesPerPixelTag = 0x00280002;
        private const uint kPhotometricInterpretationTag = 0x00280004;
        private const uint kPlanarConfigurationTag = 0x00280006;
        private const uint kRowsTag = 0x00280010;
        private const uint kColumnsTag = 0x00280011;
        private const uint kBitsAllocatedTag = 0x00280100;
        private const uint kBitsStoredTag = 0x00280101;
        private const uint kHighBitTag = 0x00280102;
        private const uint kPixelRepresentationTag = 0x00280103;
        private const uint kNumberOfCopiesTag = 0x20000010;
        private const uint kPrintPriorityTag = 0x20000020;
        private const uint kMediumTypeTag = 0x20000030;
        private const uint kFilmDestinationTag = 0x20000040;
        private const uint kFilmSessionLabelTag = 0x20000050;
        private const uint kMemoryAllocationTag = 0x20000060;
        private const uint kImageDisplayFormatTag = 0x20100010;
        private const uint kAnnotationDisplayFormatIdTag = 0x20100030;
        private const uint kFilmOrientationTag = 0x20100040;
        private const uint kFilmSizeIdTag = 0x20100050;
        private const uint kMagnificationTypeTag = 0x20100060;
        private const uint kBorderDensityTag = 0x20100100;
        private const uint kEmptyImageDensityTag = 0x20100110;
        private const uint kMinDensityTag = 0x20100120;
        private const uint kMaxDensityTag = 0x20100130;
        private const uint kTrimTag = 0x20100140;
        private const uint kConfigurationInformationTag = 0x20100150;
        private const uint kIlluminationTag = 0x2010015E;
        private const uint kReflectedAmbientLightTag = 0x20100160;
        private const uint kReferencedFilmSessionSequenceTag = 0x20100500;
        private const uint kReferencedImageBoxSequenceTag = 0x20100510;
        private const uint kReferencedAnnotationBoxSequenceTag = 0x20100520;
        private const uint kImageBoxPositionTag = 0x20200010;
        private const uint kPolarityTag = 0x20200020;
        private const uint kBasicGrayscaleImageSequenceTag = 0x20200110;
        private const uint kBasicColorImageSequenceTag = 0x20200111;
        private const uint kAnnotationPositionTag = 0x20300010;
        private const uint kTextStringTag = 0x20300020;
        private const uint kPresentationLutShapeTag = 0x20500020;
        private const uint kReferencedPresentationLutSequenceTag = 0x20500500;
        private const uint kPrinterStatusTag = 0x21100010;
        private const uint kPrinterStatusInfoTag = 0x21100020;
        private const uint kPixelDataTag = 0x7FE00010;

        /// <summary>
        /// Attribute keys read from the page, page box, image box and annotation objects supplied
        /// by the caller; the create methods copy each one onto its matching wire tag.
        /// </summary>
        private const uint kNumberOfCopiesKey = 0x91011010;
        private const uint kFilmDestinationKey = 0x91011020;
        private const uint kPrintPriorityKey = 0x91011030;
        private const uint kMediumTypeKey = 0x91011040;
        private const uint kMemoryAllocationKey = 0x91011050;
        private const uint kFilmSizeIdKey = 0x91011110;
        private const uint kFilmOrientationKey = 0x91011120;
        private const uint kTrimKey = 0x91011130;
        private const uint kImageDisplayFormatKey = 0x91011140;
        private const uint kAnnotationDisplayFormatIdKey = 0x91011150;
        private const uint kAnnotationContentSequenceKey = 0x91011160;
        private const uint kMagnificationTypeKey = 0x91011170;
        private const uint kMaxDensityKey = 0x91011180;
        private const uint kBorderDensityKey = 0x910111A0;
        private const uint kEmptyImageDensityKey = 0x910111B0;
        private const uint kMinDensityKey = 0x910111C0;
        private const uint kPolarityKey = 0x910111D0;
        private const uint kConfigurationInformationKey = 0x910111E0;
        private const uint kSamplesPerPixelKey = 0x91011210;
        private const uint kPhotometricInterpretationKey = 0x91011220;
        private const uint kPlanarConfigurationKey = 0x91011225;
        private const uint kRowsKey = 0x91011230;
        private const uint kColumnsKey = 0x91011240;
        private const uint kBitsAllocatedKey = 0x91011260;
        private const uint kBitsStoredKey = 0x91011270;
        private const uint kHighBitKey = 0x91011280;
        private const uint kPixelRepresentationKey = 0x91011290;
        private const uint kPixelDataKey = 0x910112A0;
        private const uint kImageBoxPositionKey = 0x910112C0;
        private const uint kAnnotationPositionKey = 0x91011310;
        private const uint kAnnotationTextKey = 0x91011320;

        /// <summary>
        /// Maps printer status info to a service log event by prefix: the text is upper-cased and
        /// checked against DicomPrintErrorStatusConstants in the order written, and the first match
        /// wins. For example, "film jam at exit" becomes "FILM JAM AT EXIT" and logs printJam.
        /// Null, empty or unmatched text logs printGeneric with the text as its only format
        /// parameter, and the detail info is always null.
        /// </summary>
        private void ReportToServiceLog(string statusInfo)
        {
            BaseLogEvent logEvent = null;
            string[] formatParms = null;
            string[] detailInfo = null;

            if (statusInfo != null)
            {
                // The parameter hides the field, so upper-casing changes only this local copy; the
                // statusInfo field keeps the printer's own casing.
                statusInfo = statusInfo.ToUpperInvariant();
            }

            // Null input, which the unknown-event case passes, also lands here.
            if (string.IsNullOrEmpty(statusInfo))
            {
                logEvent = LogEvent.printGeneric;
                formatParms = new[] { statusInfo };
            }
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.mediaNotInstalled) ||
                     statusInfo.StartsWith(DicomPrintErrorStatusConstants.mediaNotAvailable))
                logEvent = LogEvent.printNoMedia;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.empty) ||
                     statusInfo.StartsWith(DicomPrintErrorStatusConstants.supplyEmpty))
                logEvent = LogEvent.printNoStock;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.filmJam) ||
                     statusInfo.StartsWith(DicomPrintErrorStatusConstants.filmTranspErr))
                logEvent = LogEvent.printJam;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.noSupplyMgz) ||
                     statusInfo.StartsWith(DicomPrintErrorStatusConstants.noReceiveMgz))
                logEvent = LogEvent.printNoSupplyMag;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.coverOpen))
                logEvent = LogEvent.printCoverOpen;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.check))
                logEvent = LogEvent.printCheck;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.chemicalsEmpty) ||
                     statusInfo.StartsWith(DicomPrintErrorStatusConstants.chemicalsLow))
                logEvent = LogEvent.printChemical;
            else if (statusInfo.StartsWith(DicomPrintErrorStatusConstants.receiverFull))
                logEvent = LogEvent.printReceiverFull;
            else
            {
                logEvent = LogEvent.printGeneric;
                formatParms = new[] { statusInfo };
            }
            PreDefinedToolkit.Log(logEvent.OriginatorId, logEvent.EventId, formatParms, detailInfo);
        }

        /// <summary>
        /// Subscribed to the event daemon by Associate. WARNING and FAILURE events copy the printer
        /// status info into statusInfo (an empty string when absent), update printerStatus and pass
        /// the text to the service log. A FAILURE also releases the association, after which every
        /// remaining print or delete step returns without sending anything. A request without an
        /// event type ID raises NotPresentException, caught below, and sets the status to Unknown.
        /// </summary>
        public virtual void OnDICOMNEventReceived(IDICOMNEventReceived nEvent)
        {
            // A transport error only logs; printerStatus is left as it was.
            if (nEvent.IOError)
            {
                Log.LogWarning(LogEvent.dicomConnection, "IOError raised, is the connection closed?");
                return;
            }
            IDataObject nEventRequest = nEvent.NEventReportRequest;
            IDataObject nEventResponse = nEvent.NEventReportData;
            try
            {
                ushort eventPrintTypeId = DAIUtil.GetUInt16Value(nEventRequest, kEventTypeIdTag);
                switch (eventPrintTypeId)
                {
                    case kEventTypeNormal:
                        if (LogEvent.dicomRequest.isOn)
                        {
                            Log.LogInfo(LogEvent.dicomRequest, "N-EVENT-REPORT received, type: NORMAL");
                        }
                        break;

                    case kEventTypeWarning:
                        statusInfo = DAIUtil.GetStringValue(nEventRequest, kPrinterStatusInfoTag);
                        if (statusInfo == null)
                        {
                            statusInfo = "";
                        }
                        // Only warnings update lastWarningMessage; a failure leaves the previous
                        // warning text in place.
                        lastWarningMessage = statusInfo;
                        Log.LogWarning(LogEvent.dicomRequest, "N-EVENT-REPORT received, type: WARNING\tStatus info: " + statusInfo);
                        printerStatus = kStatusWarning;
                        ReportToServiceLog(statusInfo);
                        break;

                    case kEventTypeFailure:
                        statusInfo = DAIUtil.GetStringValue(nEventRequest, kPrinterStatusInfoTag);
                        if (statusInfo == null)
                        {
                            statusInfo = "";
                        }
                        Log.LogNonRecoverableError(LogEvent.dicomRequest, ("N-EVENT-REPORT received, type: FAILURE\tStatus info: " + statusInfo));
                        printerStatus = kStatusFailure;
                        // Release runs before the service log entry, so if Release throws a
                        // FailException, the handler exits before ReportToServiceLog runs.
                        Release();
                        ReportToServiceLog(statusInfo);
                        break;

                    // Any other type ID sets Unknown and writes a generic service log entry with
                    // no text.
                    default:
                        Log.LogWarning(LogEvent.dicomRequest, ("Unknown N-EVENT-REPORT received\tStatus info: " + statusInfo));
                        printerStatus = kStatusUnknown;
                        ReportToServiceLog(null);
                        break;
                }
            }
            catch (NotPresentException ex)
            {
                Log.LogWarning(LogEvent.dicomRequest, "Unknown N-EVENT-REPORT received", ex);
                printerStatus = kStatusUnknown;
            }
        }

        /// <summary>
        /// Clears all per-association state and proposes the configured SOP classes. On success it
        /// requires that a grayscale or color print meta SOP class was accepted, then starts the
        /// event daemon. Every failure throws FailException with an ErrorCode, and every path
        /// except the non-IO exception path also sets printerStatus to AssociationNotEstd.
        /// </summary>
        public void Associate()
        {
            printerStatus = kStatusNormal;
            lastWarningMessage = null;
            assocInfoInitialized = false;
            supportedSOPs = null;
            proposedSOPs = null;
            rejectedSOPs = null;
            // Can itself throw FailException with the association failure code before any
            // connection attempt.
            var associateDescr = CreateAssociateDescriptor();
            var baseConnection = ((IDICOMAssociate)connection);
            try
            {
                baseConnection.Associate(associateDescr);
            }
            catch (IOException e)
            {
                printerStatus = kStatusAssociationNotEstd;
                // Rejection details are read from the connection's current descriptor, and the
                // association lists are built from it so that ProposedSOPs is available after the
                // failed attempt.
                associateDescr = baseConnection.AssociateDescriptor;
                InitializeAssociationInfo(associateDescr);
                int assocSubState = associateDescr.AssociationSubState;
                byte outgoingRejReason = associateDescr.IncomingRejectReason;
                var newE
                    = new FailException("Association not established." + e.Message, e);
                // The reject reason is checked before the sub-state, so an AE title rejection wins
                // over a timeout. For example, reason 7 gives ErrorCode 6 with sub error 0x1010,
                // while reason 0 with sub-state 10 gives ErrorCode 0x1000 and no sub error.
                if (outgoingRejReason == kRejectReasonCalledAETitleNotRecognized)
                {
                    newE.ErrorCode = kErrorCodeMechanicalService;
                    newE.SubErrorCode = kSubErrorCalledAETitleNotRecognized;
                    Report("Print association Fails. AE Title " + associateDescr.CalledAETitle + " not recognized by the Printer.");
                }
                else if (outgoingRejReason == kRejectReasonCallingAETitleNotRecognized)
                {
                    newE.ErrorCode = kErrorCodeMechanicalService;
                    newE.SubErrorCode = kSubErrorCallingAETitleNotRecognized;
                    Report("Print association Fails. AE Title " + associateDescr.CallingAETitle + " not recognized by the Printer.");
                }
                else if (assocSubState == kAssociationSubStateTimedOut)
                {
                    newE.ErrorCode = kErrorCodeMechanicalService;
                    newE.SubErrorCode = kSubErrorCannotConnect;
                    Report("Printer association timedout " + newE.Message);
                }
                else if (assocSubState == kAssociationSubStateConnectionRefused)
                {
                    newE.ErrorCode = kErrorCodePrinterNotPresent;
                    Report("Printer not responding at all " + newE.Message);
                }
                else
                {
                    newE.ErrorCode = kErrorCodeAssociationFailure;
                    Report("Print assotiation fails " + newE.Message);
                }

                // The underlying message is reported separately, after the specific one.
                Report("DICOM " + e.Message);
                throw newE;
            }
            catch (Exception e)
            {
                // Any other exception is treated as the printer not being present; printerStatus
                // stays Normal on this path.
                associateDescr = baseConnection.AssociateDescriptor;
                InitializeAssociationInfo(associateDescr);
                var newE
                    = new FailException("Association not established." + e.Message, e);
                newE.ErrorCode = kErrorCodePrinterNotPresent;
                throw newE;
            }
            // The connection can return without throwing and still hold no association. The reject
            // result then picks the code: a transient rejection (2) gives PrinterNotPresent, and
            // anything else, including a null descriptor, gives AssociationFailure.
            associateDescr = baseConnection.AssociateDescriptor;
            if (associateDescr == null || !associateDescr.IsAssociated)
            {
                var messageString = "Association not established.";
                var e = new FailException(messageString);
                printerStatus = kStatusAssociationNotEstd;
                if (associateDescr != null && associateDescr.IncomingRejectResult == kRejectResultTransient)
                {
                    e.ErrorCode = kErrorCodePrinterNotPresent;
                }
                else
                {
                    e.ErrorCode = kErrorCodeAssociationFailure;
                }
                throw e;
            }
            // Fills supportedSOPs, which the check below and all later print steps rely on.
            InitializeAssociationInfo(associateDescr);
            // Accepting only the presentation LUT or the printer SOP class is not enough; without
            // a print meta class the association is released before throwing.
            if (supportedSOPs == null ||
                (!supportedSOPs.Contains(kGrayscalePrintMetaSopClass) &&
                 !supportedSOPs.Contains(kColorPrintMetaSopClass)))
            {
                var e = new FailException("No print SOP classes accepted.");
                Release();
                printerStatus = kStatusAssociationNotEstd;
                e.ErrorCode = kErrorCodeAssociationFailure;
                e.SubErrorCode = kSubErrorNoCommonSopClass;
                throw e;
            }
            // Release nulls the daemon, so each successful Associate after a Release builds a new
            // one bound to the same connection.
            if (nEventDaemon == null)
            {
                nEventDaemon = new DICOMNEventDaemon();
                nEventDaemon.Connection = connection;
                nEventDaemon.Dictionary = dictionary;
            }
            nEventDaemon.Start();
            // From here on, the handler can change printerStatus and release the association while
            // a page is in progress.
            nEventDaemon.DICOMNEventReceived += OnDICOMNEventReceived;
        }

        /// <summary>
        /// Detaches the handler and interrupts the daemon before releasing the association, and
        /// does nothing to the daemon when none exists. A DICOMException during release becomes a
        /// FailException carrying kStatusReleaseTimedOut, and printerStatus is set to that same
        /// value.
        /// </summary>
        public virtual void Release()
        {
            if (nEventDaemon != null)
            {
                nEventDaemon.DICOMNEventReceived -= OnDICOMNEventReceived;
                nEventDaemon.Interrupt();
                nEventDaemon = null;
            }
            try
            {
                ((IDICOMAssociate)connection).Release();
            }
            catch (DICOMException ex)
            {
                printerStatus = kStatusReleaseTimedOut;
                throw new FailException("Could not release association." + ex.Message, ex, kStatusReleaseTimedOut);
            }
        }

        /// <summary>
        /// Asks the printer for its status with N-GET on the well-known printer SOP instance, but
        /// only when the matching print meta class or the printer SOP class was accepted; otherwise
        /// the status becomes NoCommonSOP without any network traffic. Returns true only for Normal
        /// or Warning: a WARNING response stores its info in lastWarningMessage and returns true,
        /// while FAILURE returns false. A successful Associate must come first, because
        /// IsSOPSupported reads supportedSOPs.
        /// </summary>
        public virtual bool ReportPrinterStatus()
        {
            DICOMNGetSCU getSCU = null;
            String printSOPClassUID;
            if (grayScalePrint)
            {
                printSOPClassUID = kGrayscalePrintMetaSopClass;
            }
            else
            {
                printSOPClassUID = kColorPrintMetaSopClass;
            }
            if (IsSOPSupported(printSOPClassUID) || IsSOPSupported(kPrinterSopClass))
            {
                DICOMNServiceDataObject printerIOD = null;
                printerIOD = new DICOMNServiceDataObject();
                printerIOD.Init(null, dictionary);
                printerIOD.SOPClassUID = kPrinterSopClass;
                printerIOD.SOPInstanceUID = kPrinterSopInstance;
                getSCU = new DICOMNGetSCU();
                DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNGet);
                getSCU.Connection = connection;
                getSCU.Dictionary = dictionary;
                // The N-GET response status itself is not examined; only the printer status
                // attribute in the returned data is interpreted.
                IDataObject printStatus = (getSCU).NGet(printerIOD);
                printerStatus = GetStatusResponse(printStatus);
            }
            else
            {
                printerStatus = kStatusNoCommonSOP;
            }
            return ((printerStatus == kStatusNormal) || (printerStatus == kStatusWarning));
        }

        /// <summary>
        /// Returns the raw kStatus value, for example 5 after a warning event.
        /// </summary>
        public virtual int PrinterStatus
        {
            get { return (printerStatus); }
        }

        /// <summary>
        /// Null until a warning or failure event, or an N-GET response that is not NORMAL, supplies
        /// info.
        /// </summary>
        public virtual string PrinterStatusInfo
        {
            get
            {
                return (statusInfo);
            }
        }

        /// <summary>
        /// Runs the steps in the order the film box needs: the session and the LUT must exist
        /// because the film box references them, the film box supplies the box references that the
        /// set steps fill, and the print action addresses the film box. Each step returns early
        /// once printerStatus is neither Normal nor Warning, so a failure event in the middle of a
        /// page skips the rest without an exception, while a failed step itself throws.
        /// </summary>
        public void CreateAndPrintPage()
        {
            DateTime beginTime = DateTime.UtcNow;
            if (LogEvent.protocolTiming.IsOn)
            {
                Log.LogInfo(LogEvent.protocolTiming, "Start CreateAndPrintPage()");
            }
            CreateBasicFilmSession();
            CreatePresentationLUT();
            CreateBasicFilmBox();
            SetImageBoxes();
            SetAnnotationBoxes();
            PrintAction();
            if (LogEvent.protocolTiming.IsOn)
            {
                // Ticks are 100 ns units, so dividing by TicksPerSecond gives seconds; 15,000,000
                // ticks is 1.5 s.
                long elapsed = (DateTime.UtcNow.Ticks - beginTime.Ticks);
                string s = "Done CreateAndPrintPage() in " + Format.SecMsecNsec(((double)elapsed / TimeSpan.TicksPerSecond));
                Log.LogInfo(LogEvent.protocolTiming, s);
            }
        }

        /// <summary>
        /// Deletes in the reverse order of creation, film box first, because it references the
        /// session and the LUT. The delete timeout is set once here and covers all three N-DELETE
        /// requests, and an object whose field is null is skipped.
        /// </summary>
        public void DeletePageAfterPrint()
        {
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNDelete);
            DeleteBasicFilmBox();
            DeletePresentationLUT();
            DeleteBasicFilmSession();
        }

        /// <summary>
        /// Null until a warning arrives after the last Associate.
        /// </summary>
        public virtual String GetlastWarningMessage()
        {
            return (lastWarningMessage);
        }

        public virtual IDataObject AcceptedAssociation
        {
            get
            {
                throw new FailException("Not Implemented");
            }
        }

        /// <summary>
        /// Builds the lists from the connection's current descriptor on first access if Associate
        /// has not already done so; may return null when nothing was accepted.
        /// </summary>
        public virtual IList AssociatedSOPs
        {
            get
            {
                if (!assocInfoInitialized)
                {
                    InitializeAssociationInfo();
                }
                return supportedSOPs;
            }
        }

        /// <summary>
        /// Same lazy build as AssociatedSOPs; null when no context was rejected or no association
        /// exists.
        /// </summary>
        public virtual IList RejectedSOPs
        {
            get
            {
                if (!assocInfoInitialized)
                {
                    InitializeAssociationInfo();
                }
                return rejectedSOPs;
            }
        }

        /// <summary>
        /// Same lazy build; lists every abstract syntax offered, even after a failed association.
        /// </summary>
        public virtual IList ProposedSOPs
        {
            get
            {
                if (!assocInfoInitialized)
                {
                    InitializeAssociationInfo();
                }
                return proposedSOPs;
            }
        }

        /// <summary>
        /// Sends N-CREATE for the film session built from the page's attributes; the kept
        /// filmSessionIOD is what the film box references and what DeleteBasicFilmSession removes.
        /// Any status other than success or a tolerated warning throws.
        /// </summary>
        private void CreateBasicFilmSession()
        {
            // The same guard opens every print and delete step: only Normal and Warning let it
            // proceed.
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            filmSessionIOD = CreateBasicFilmSessionIOD();
            var createSCU = new DICOMNCreateSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNCreate);
            createSCU.Connection = connection;
            createSCU.Dictionary = dictionary;
            createSCU.Create(filmSessionIOD);
            var status = createSCU.ResponseStatus;
            CheckDICOMPrintResponseStatus(status);
        }

        /// <summary>
        /// Does nothing when no session object exists.
        /// </summary>
        private void DeleteBasicFilmSession()
        {
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            if (filmSessionIOD != null)
            {
                var deleteSCU = new DICOMNDeleteSCU();
                deleteSCU.Connection = connection;
                deleteSCU.Dictionary = dictionary;
                deleteSCU.Delete(filmSessionIOD);
            }
        }

        /// <summary>
        /// Skipped, with an info log, when the printer did not accept the presentation LUT SOP
        /// class, and presentationLUTIOD is not assigned in that case. supportedSOPs must be
        /// non-null, which a successful Associate ensures.
        /// </summary>
        private void CreatePresentationLUT()
        {
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            if (!supportedSOPs.Contains(kPresentationLutSopClass))
            {
                Log.LogInfo(LogEvent.dicomRequest, "Greyscale Presentation LUT not accepted by SCP during association.");
                return;
            }
            presentationLUTIOD = CreatePresentationLUTIOD();
            var createSCU = new DICOMNCreateSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNCreate);
            createSCU.Connection = connection;
            createSCU.Dictionary = dictionary;
            createSCU.Create(presentationLUTIOD);
            var status = createSCU.ResponseStatus;
            // The info line is written before the status check, so it appears even when the create
            // was rejected.
            Log.LogInfo(LogEvent.dicomRequest, "Greyscale Presentation LUT created");
            CheckDICOMPrintResponseStatus(status);
        }

        private void DeletePresentationLUT()
        {
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            if (presentationLUTIOD != null)
            {
                var deleteSCU = new DICOMNDeleteSCU();
                deleteSCU.Connection = connection;
                deleteSCU.Dictionary = dictionary;
                deleteSCU.Delete(presentationLUTIOD);
            }
        }

        /// <summary>
        /// After N-CREATE, copies the referenced image box sequence from the printer's response
        /// into filmBoxIOD, and the annotation box sequence too when present. A response that
        /// yields no image box references throws with the command failure code, while missing
        /// annotation references simply end the method.
        /// </summary>
        private void CreateBasicFilmBox()
        {
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            filmBoxIOD = CreateBasicFilmBoxIOD();
            var createSCU = new DICOMNCreateSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNCreate);
            createSCU.Connection = connection;
            createSCU.Dictionary = dictionary;
            createSCU.Create(filmBoxIOD);
            var status = createSCU.ResponseStatus;
            CheckDICOMPrintResponseStatus(status);
            IDataObject printResponseData = createSCU.ResponseData;
            var imageBoxes = DAIUtil.GetDataObjectArrayValue(printResponseData, kReferencedImageBoxSequenceTag);
            FailException e;
            if (imageBoxes == null)
            {
                e = new FailException("Illegal film box response data.");
                e.ErrorCode = kErrorCodeCommandFailure;
                throw e;
            }
            // Storing the references on filmBoxIOD is how SetImageBoxes finds the boxes the
            // printer created.
            DAIUtil.SetDataObjectArrayValue(filmBoxIOD, kReferencedImageBoxSequenceTag, imageBoxes);
            var annotationBoxes = DAIUtil.GetDataObjectArrayValue(printResponseData, kReferencedAnnotationBoxSequenceTag);
            if (annotationBoxes == null)
            {
                return;
            }
            DAIUtil.SetDataObjectArrayValue(filmBoxIOD, kReferencedAnnotationBoxSequenceTag, annotationBoxes);
        }

        private void DeleteBasicFilmBox()
        {
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            if (filmBoxIOD != null)
            {
                var deleteSCU = new DICOMNDeleteSCU();
                deleteSCU.Connection = connection;
                deleteSCU.Dictionary = dictionary;
                deleteSCU.Delete(filmBoxIOD);
            }
        }

        /// <summary>
        /// Pairs the i-th printer-created image box reference with the i-th child of pageBox and
        /// sends N-SET for each. The counts must match and be non-zero: with 4 references and 4
        /// children each box gets one child, but with 4 references and 3 children it throws before
        /// sending anything.
        /// </summary>
        private void SetImageBoxes()
        {
            DICOMNSetSCU setSCU;
            IList pageBoxObjects = null;
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            try
            {
                // A NotPresentException here means the page box has left the repository; this
                // method returns and the remaining steps still run.
                pageBoxObjects = pageBox.Children;
            }
            catch (NotPresentException ex)
            {
                Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                return;
            }
            var ibs = DAIUtil.GetDataObjectArrayValue(filmBoxIOD, kReferencedImageBoxSequenceTag);
            FailException e;
            if (ibs == null)
            {
                e = new FailException("Illegal film box.");
                e.ErrorCode = kErrorCodeCommandFailure;
                throw e;
            }
            int nbrOfImageBoxes = ibs.Length;
            if ((nbrOfImageBoxes == 0) || (pageBoxObjects.Count != nbrOfImageBoxes))
            {
                String s = "Not enough image boxes created by the SCP.";
                var ex = new FailException(s);
                Log.LogNonRecoverableError(LogEvent.unknown, s);
                ex.ErrorCode = kErrorCodeCommandFailure;
                throw ex;
            }
            setSCU = new DICOMNSetSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNSet);
            setSCU.Connection = connection;
            setSCU.Dictionary = dictionary;
            try
            {
                for (int i = 0; i < nbrOfImageBoxes; ++i)
                {
                    var imageBoxReference = ibs[i];
                    var imageBox = (IDataObject)pageBoxObjects[i];
                    IDataObject imageBoxIOD = CreateImageBoxIOD(imageBoxReference, imageBox);
                    // Each box is checked right after its N-SET, so a failure stops the loop with
                    // the earlier boxes already set.
                    setSCU.NSet(imageBoxIOD);
                    var status = setSCU.ResponseStatus;
                    CheckDICOMPrintResponseStatus(status);
                }
            }
            catch (IOException e2)
            {
                var status = setSCU.ResponseStatus;
                if (status == kResponseImageBoxMemoryAllocation)
                    throw new NotEnoughResourcesException("Printer has insufficient memory.", e2);
                throw;
            }
        }

#region PHIUS_START
        /// <summary>
        /// Pairs annotation box references from the film box with annotation content read from
        /// pageBox, by index, and sends N-SET for each. No content on the page box means no
        /// annotations; content without printer-created boxes is logged and skipped; differing or
        /// zero counts throw.
        /// </summary>
        private void SetAnnotationBoxes()
        {
            DICOMNSetSCU setSCU = null;
            IDataObject[] annotationBoxes = null;
            IDataObject[] annotationBoxReferences = null;
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            // Relies on CreateBasicFilmBoxIOD having already assigned pageBox.
            annotationBoxReferences = DAIUtil.GetDataObjectArrayValue((IDataObject)pageBox, kAnnotationContentSequenceKey);
            if (annotationBoxReferences == null)
            {
                return;
            }
            annotationBoxes = DAIUtil.GetDataObjectArrayValue(filmBoxIOD, kReferencedAnnotationBoxSequenceTag);
            if (annotationBoxes == null)
            {
                Log.LogNonRecoverableError(LogEvent.unknown, "No annotation boxes created by the SCP.");
                return;
            }
            int nbrOfAnnotationBoxes = annotationBoxes.Length;
            int nbrOfAnnotationTexts = annotationBoxReferences.Length;
            if ((nbrOfAnnotationBoxes == 0) || (nbrOfAnnotationBoxes != nbrOfAnnotationTexts))
            {
                String s = "Not enough annotation boxes created by the SCP.";
                var ex = new FailException(s);
                Log.LogNonRecoverableError(LogEvent.unknown, s);
                ex.ErrorCode = kErrorCodeCommandFailure;
                throw ex;
            }
            setSCU = new DICOMNSetSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNSet);
            setSCU.Connection = connection;
            setSCU.Dictionary = dictionary;
            for (int i = 0; i < nbrOfAnnotationBoxes; ++i)
            {
                // The printer-side reference comes from annotationBoxes and the page content from
                // annotationBoxReferences.
                var annotationBoxReference = annotationBoxes[i];
                var annotationBox = annotationBoxReferences[i];
                var annotationBoxIOD = CreateAnnotationBoxIOD(annotationBoxReference, annotationBox);
                setSCU.NSet(annotationBoxIOD);
                var status = setSCU.ResponseStatus;
                CheckDICOMPrintResponseStatus(status);
            }
        }
#endregion PHIUS_END

        /// <summary>
        /// Sends N-ACTION with action type 1 to the film box created earlier; a request carrying
        /// only the film box's SOP class and instance UIDs is enough to address it.
        /// </summary>
        private void PrintAction()
        {
            DICOMNActionSCU actionSCU = null;
            DICOMNServiceDataObject requestIOD = null;
            if ((printerStatus != kStatusNormal) &&
                (printerStatus != kStatusWarning))
            {
                return;
            }
            requestIOD = new DICOMNServiceDataObject();
            requestIOD.Init(null, dictionary);
            requestIOD.SOPClassUID = ((IDICOMNServiceDataObject)filmBoxIOD).SOPClassUID;
            requestIOD.SOPInstanceUID = ((IDICOMNServiceDataObject)filmBoxIOD).SOPInstanceUID;
            actionSCU = new DICOMNActionSCU();
            DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout(connection, configurationData, kCommandNAction);
            actionSCU.Connection = connection;
            actionSCU.Dictionary = dictionary;
            actionSCU.ActionTypeID = DICOM_ACTION_PRINT;
            try
            {
                actionSCU.Action(requestIOD);
                var status = actionSCU.ResponseStatus;
                CheckDICOMPrintResponseStatus(status);
            }
            catch (IOException e)
            {
                var status = actionSCU.ResponseStatus;
                if (status == kResponseNoMemoryAvailable ||
                    status == kResponseFilmBoxMemoryAllocation ||
                    status == kResponseImageBoxMemoryAllocation)
                    throw new NotEnoughResourcesException("Printer has insufficient memory.", e);
                throw;
            }
        }

        private void Reset()
        {
            if (nEventDaemon != null)
            {
                nEventDaemon.DICOMNEventReceived -= OnDICOMNEventReceived;
                nEventDaemon.Interrupt();
                nEventDaemon = null;
            }
            try
            {
                ((IDICOMAssociate)connection).Abort();
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Builds the N-SET object for one annotation box: the printer's reference supplies the SOP
        /// class and instance UIDs, and the page content supplies position and text. A failure to
        /// read the UIDs throws with the command failure code; a missing position or text only
        /// logs, and the partly filled object is returned and still sent.
        /// </summary>
        private IDataObject CreateAnnotationBoxIOD(
            IDataObject annotationBoxReference,
            IDataObject annotationBox
        )
        {
            String annotationBoxSOPClassUidRef = null;
            String annotationBoxSOPInstanceUidRef = null;
            try
            {
                annotationBoxSOPClassUidRef = DAIUtil.GetStringValue(annotationBoxReference,
                                                                     kReferencedSopClassUidTag);
                annotationBoxSOPInstanceUidRef = DAIUtil.GetStringValue(annotationBoxReference,
                                                                        kReferencedSopInstanceUidTag);
            }
            catch (Exception ex)
            {
                const String s = "Annotation box sop class not correctly filled by SCP.";
                Log.LogNonRecoverableError(LogEvent.unknown, s, ex);
                throw new FailException(s, ex, kErrorCodeCommandFailure);
            }
            var annotationBoxIOD = new DICOMNServiceDataObject();
            try
            {
                annotationBoxIOD.Init("PrintAnnotationBox", dictionary);
                annotationBoxIOD.SOPClassUID = annotationBoxSOPClassUidRef;
                annotationBoxIOD.SOPInstanceUID = annotationBoxSOPInstanceUidRef;
                annotationBoxIOD.SetUInt16(kAnnotationPositionTag, 3, 24,
                                        new[] { DAIUtil.GetUInt16Value(annotationBox, kAnnotationPositionKey) });
                annotationBoxIOD.SetString(kTextStringTag, 15, 10, new[] { DAIUtil.GetStringValue(annotationBox, kAnnotationTextKey) });
            }
            catch (NotPresentException ex)
            {
                Log.LogStackTrace(LogEvent.unknown, ex);
            }
            return annotationBoxIOD;
        }

        /// <summary>
        /// Builds the N-SET object for one image box: UIDs from the printer's reference, position
        /// and polarity from the caller's image box, and the pixel description plus pixel bulk data
        /// on a separate proxy object. That proxy becomes the single item of the grayscale or color
        /// image sequence, and planar configuration is copied only for color. A missing attribute
        /// stops the copying at that point, and the partly filled box is still returned.
        /// </summary>
        private IDataObject CreateImageBoxIOD(
            IDataObject imageBoxReference,
            IDataObject imageBox
        )
        {
            String imageBoxSOPClassUidRef = null;
            String imageBoxSOPInstanceUidRef = null;
            try
            {
                imageBoxSOPClassUidRef = DAIUtil.GetStringValue(imageBoxReference,
                                                                kReferencedSopClassUidTag);
                imageBoxSOPInstanceUidRef = DAIUtil.GetStringValue(imageBoxReference,
                                                                   kReferencedSopInstanceUidTag);
            }
            catch (Exception ex)
            {
                const String s = "Image box sop class not correctly filled by SCP.";
                Log.LogNonRecoverableError(LogEvent.unknown, s, ex);
                throw new FailException(s, ex, kErrorCodeCommandFailure);
            }
            var imageBoxIOD = new DICOMNServiceDataObject();
            var imageBoxProxyIOD = new DICOMNServiceDataObject();
            var seqArray = new DICOMDataObjectArray();
            try
            {
                if (grayScalePrint)
                {
                    imageBoxIOD.Init("PrintGrayscaleImageBox", dictionary);
                }
                else
                {
                    imageBoxIOD.Init("PrintColorImageBox", dictionary);
                }
                imageBoxProxyIOD.Init(null, dictionary);
                imageBoxIOD.SOPClassUID = imageBoxSOPClassUidRef;
                imageBoxIOD.SOPInstanceUID = imageBoxSOPInstanceUidRef;
                imageBoxIOD.SetUInt16(kImageBoxPositionTag, 3, 24,
                                      new[] { DAIUtil.GetUInt16Value(imageBox, kImageBoxPositionKey) });
                imageBoxIOD.SetString(kPolarityTag, 15, 3,
                                      new[] { DAIUtil.GetStringValue(imageBox, kPolarityKey) });
                DAIUtil.SetStringValue(imageBoxProxyIOD, kPhotometricInterpretationTag,
                                       DAIUtil.GetStringValue(imageBox, kPhotometricInterpretationKey), 3);
                if (!grayScalePrint)
                {
                    DAIUtil.SetUInt16Value(imageBoxProxyIOD, kPlanarConfigurationTag,
                                           DAIUtil.GetUInt16Value(imageBox, kPlanarConfigurationKey));
                }
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kSamplesPerPixelTag,
                                       DAIUtil.GetUInt16Value(imageBox, kSamplesPerPixelKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kRowsTag,
                                       DAIUtil.GetUInt16Value(imageBox, kRowsKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kColumnsTag,
                                       DAIUtil.GetUInt16Value(imageBox, kColumnsKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kBitsAllocatedTag,
                                       DAIUtil.GetUInt16Value(imageBox, kBitsAllocatedKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kBitsStoredTag,
                                       DAIUtil.GetUInt16Value(imageBox, kBitsStoredKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kHighBitTag,
                                       DAIUtil.GetUInt16Value(imageBox, kHighBitKey));
                DAIUtil.SetUInt16Value(imageBoxProxyIOD, kPixelRepresentationTag,
                                       DAIUtil.GetUInt16Value(imageBox, kPixelRepresentationKey));
                // The pixel data's value representation is taken from the source attribute, so the
                // bulk data is sent with the same one.
                int vrType = DAIUtil.GetDicomValueRepresentation(imageBox, kPixelDataKey);
                imageBoxProxyIOD.SetBulkData(kPixelDataTag, 21, vrType,
                    new IBulkData[] { DAIUtil.GetBulkDataValue(imageBox, kPixelDataKey) });
            }
            catch (NotPresentException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            // The sequence is attached even when copying stopped early, so the box always carries
            // its one-item image sequence.
            seqArray.Init(1);
            seqArray.set_Element(0, imageBoxProxyIOD);
            if (grayScalePrint)
            {
                imageBoxIOD.SetAttributeValue(kBasicGrayscaleImageSequenceTag, 20, -1, seqArray);
            }
            else
            {
                imageBoxIOD.SetAttributeValue(kBasicColorImageSequenceTag, 20, -1, seqArray);
            }
            return imageBoxIOD;
        }
#region PHIUS_START
        /// <summary>
        /// Builds the film box N-CREATE object from the page's first child, which it also stores in
        /// pageBox for the later set steps. It references the film session by its SOP class and
        /// instance UIDs, so CreateBasicFilmSession must have run first. It adds a presentation LUT
        /// reference, with illumination and reflected ambient light, only when a LUT object exists.
        /// Optional layout and density attributes are copied only when the page box has them; a
        /// missing required attribute or a FailException ends the copying, is logged, and the
        /// partial object is returned.
        /// </summary>
        private IDataObject CreateBasicFilmBoxIOD()
        {
            var filmBoxIOD = new DICOMNServiceDataObject();
            IList children = null;
            try
            {
                children = page.Children;
            }
            catch (NotPresentException ex)
            {
                Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                return filmBoxIOD;
            }
            String globalIdsSOPClassUid = null;

            // Only the first child is used; any further children of the page are ignored.
            pageBox = (IHierarchicalDataObject)children[0];
            try
            {
                filmBoxIOD.Init("PrintFilmBox", dictionary);
                globalIdsSOPClassUid = kBasicFilmBoxSopClass;
                filmBoxIOD.SOPClassUID = globalIdsSOPClassUid;
                filmBoxIOD.SetString(kImageDisplayFormatTag, 15, 11,
                                     new[] { DAIUtil.GetStringValue(pageBox, kImageDisplayFormatKey) });
                // The annotation display format is optional; its absence is swallowed here so the
                // rest of the film box is still filled.
                try
                {
                    var annotationDisplayFormatId = DAIUtil.GetStringValue(pageBox, kAnnotationDisplayFormatIdKey);
                    if (annotationDisplayFormatId != null)
                    {
                        filmBoxIOD.SetString(kAnnotationDisplayFormatIdTag, 15, 3,
                                             new[] { annotationDisplayFormatId });
                    }
                }
                catch (NotPresentException)
                {
                }
                var imageSetSQ = new DICOMDataObjectArray();
                var imageSet = new DICOMNServiceDataObject();
                imageSet.Init(null, dictionary);
                imageSetSQ.Init(1);
                // Reads the UIDs from the object kept by CreateBasicFilmSession and places them in
                // a one-item referenced film session sequence.
                var sopClassUID = ((IDICOMNServiceDataObject)filmSessionIOD).SOPClassUID;
                ((IDataObjectWriteAccess)imageSet).SetString(kReferencedSopClassUidTag, 15,
                                                  21, new[] { sopClassUID });
                var instanceUID = ((IDICOMNServiceDataObject)filmSessionIOD).SOPInstanceUID;
                ((IDataObjectWriteAccess)imageSet).SetString(kReferencedSopInstanceUidTag, 15,
                                                  21, new[] { instanceUID });
                imageSetSQ.set_Element(0, imageSet);
                filmBoxIOD.SetAttributeValue(kReferencedFilmSessionSequenceTag, 20, -1, imageSetSQ);
                if (((IDataObject)pageBox).HasAttribute(kFilmOrientationKey))
                {
                    filmBoxIOD.SetString(kFilmOrientationTag, 15, 3,
                                         new[] { DAIUtil.GetStringValue(pageBox, kFilmOrientationKey) });
                }
                filmBoxIOD.SetString(kFilmSizeIdTag, 15, 3,
                                     new[] { DAIUtil.GetStringValue(pageBox, kFilmSizeIdKey) });
                if (((IDataObject)pageBox).HasAttribute(kMagnificationTypeKey))
                {
                    filmBoxIOD.SetString(kMagnificationTypeTag, 15, 3,
                                         new[] { DAIUtil.GetStringValue(pageBox, kMagnificationTypeKey) });
                }
                if (((IDataObject)pageBox).HasAttribute(kConfigurationInformationKey))
                {
                    filmBoxIOD.SetString(kConfigurationInformationTag, 15, 19,
                                         new[] { DAIUtil.GetStringValue(pageBox, kConfigurationInformationKey) });
                }
                if ((presentationLUTIOD != null))
                {
                    var lutSeq = new DICOMDataObjectArray();
                    var presentationLutReference = new DICOMNServiceDataObject();
                    presentationLutReference.Init(null, dictionary);
                    lutSeq.Init(1);
                    sopClassUID = ((IDICOMNServiceDataObject)presentationLUTIOD).SOPClassUID;
                    presentationLutReference.SetString(kReferencedSopClassUidTag, 15,
                                                       -1, new[] { sopClassUID });
                    instanceUID = ((IDICOMNServiceDataObject)presentationLUTIOD).SOPInstanceUID;
                    presentationLutReference.SetString(kReferencedSopInstanceUidTag, 15,
                                                       21, new[] { instanceUID });
                    lutSeq.set_Element(0, presentationLutReference);
                    filmBoxIOD.SetAttributeValue(kReferencedPresentationLutSequenceTag, 20, -1, lutSeq);
                    // These two use the same constant both as the page box key and as the wire
                    // tag.
                    if (((IDataObject)pageBox).HasAttribute(kIlluminationTag))
                    {
                        filmBoxIOD.SetUInt16(kIlluminationTag, 3, 24,
                                             new[] { DAIUtil.GetUInt16Value(pageBox, kIlluminationTag) });
                    }
                    if (((IDataObject)pageBox).HasAttribute(kReflectedAmbientLightTag))
                    {
                        filmBoxIOD.SetUInt16(kReflectedAmbientLightTag, 3, 24,
                                             new[] { DAIUtil.GetUInt16Value(pageBox, kReflectedAmbientLightTag) });
                    }
                }
                if (((IDataObject)pageBox).HasAttribute(kTrimKey))
                {
                    filmBoxIOD.SetString(kTrimTag, 15, 3,
                                         new[] { DAIUtil.GetStringValue(pageBox, kTrimKey) });
                }
                if (((IDataObject)pageBox).HasAttribute(kMaxDensityKey))
                {
                    filmBoxIOD.SetUInt16(kMaxDensityTag, 3, 24,
                                         new[] { DAIUtil.GetUInt16Value(pageBox, kMaxDensityKey) });
                }
                if (((IDataObject)pageBox).HasAttribute(kBorderDensityKey))
                {
                    filmBoxIOD.SetString(kBorderDensityTag, 15, 3,
                                         new[] { DAIUtil.GetStringValue(pageBox, kBorderDensityKey) });
                }
                if (((IDataObject)pageBox).HasAttribute(kEmptyImageDensityKey))
                {
                    filmBoxIOD.SetString(kEmptyImageDensityTag, 15, 3,
                                         new[] { DAIUtil.GetStringValue(pageBox, kEmptyImageDensityKey) });
                }
                if (((IDataObject)pageBox).HasAttribute(kMinDensityKey))
                {
                    filmBoxIOD.SetUInt16(kMinDensityTag, 3, -1,
                                         new[] { DAIUtil.GetUInt16Value(pageBox, kMinDensityKey) });
                }
            }
            catch (NotPresentException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            catch (FailException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            return filmBoxIOD;
        }

        /// <summary>
        /// Copies number of copies and print priority from the page, then medium type, film
        /// destination and memory allocation only when present, and always the fixed label. The
        /// required reads come first, so a page without copies or priority stops at that point and
        /// the session is created without any of the later attributes, the label included.
        /// </summary>
        private IDataObject CreateBasicFilmSessionIOD()
        {
            var filmSessionIOD = new DICOMNServiceDataObject();
            String globalIdsSOPClassUid = null;
            try
            {
                filmSessionIOD.Init("PrintFilmSession", dictionary);
                globalIdsSOPClassUid = kBasicFilmSessionSopClass;
                filmSessionIOD.SOPClassUID = globalIdsSOPClassUid;
                var nbrOfCopies = DAIUtil.GetInt32Value(page, kNumberOfCopiesKey);
                filmSessionIOD.SetInt32(kNumberOfCopiesTag, 5, 9,
                                        new[] { nbrOfCopies });
                String printPriority = DAIUtil.GetStringValue(page, kPrintPriorityKey);
                filmSessionIOD.SetString(kPrintPriorityTag, 15, 3, new[] { printPriority });
                if (((IDataObject)page).HasAttribute(kMediumTypeKey))
                {
                    String medium = DAIUtil.GetStringValue(page, kMediumTypeKey);
                    filmSessionIOD.SetString(kMediumTypeTag, 15, 3, new[] { medium });
                }
                if (((IDataObject)page).HasAttribute(kFilmDestinationKey))
                {
                    String filmDestination = DAIUtil.GetStringValue(page, kFilmDestinationKey);
                    filmSessionIOD.SetString(kFilmDestinationTag, 15, 3, new[] { filmDestination });
                }
                ((IDataObjectWriteAccess)filmSessionIOD).SetString(kFilmSessionLabelTag, 15, -1,
                                         new[] { filmSessionLabel });
                // Memory allocation is sent only when the page carries it.
                if (((IDataObject)page).HasAttribute(kMemoryAllocationKey))
                {
                    int memoryAllocation = DAIUtil.GetInt32Value(page, kMemoryAllocationKey);
                    filmSessionIOD.SetInt32(kMemoryAllocationTag, 5, 9,
                                            new[] { memoryAllocation });
                }
            }
            catch (NotPresentException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            catch (FailException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            return filmSessionIOD;
        }
#endregion PHIUS_END

        /// <summary>
        /// Builds the presentation LUT object carrying only the shape given to Initialize.
        /// </summary>
        private IDataObject CreatePresentationLUTIOD()
        {
            var presentationLUTIOD = new DICOMNServiceDataObject();
            String globalIdsSOPClassUid = null;

            String presentationLutShapeString = null;
            try
            {
                presentationLUTIOD.Init("PresentationLUT", dictionary);
                globalIdsSOPClassUid = kPresentationLutSopClass;
                presentationLUTIOD.SOPClassUID = globalIdsSOPClassUid;
                presentationLutShapeString = presentationLUTShape;
                presentationLUTIOD.SetString(kPresentationLutShapeTag, 15, 21,
                                             new[] { presentationLutShapeString });
            }
            catch (NotPresentException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            catch (FailException ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
            return (presentationLUTIOD);
        }

        /// <summary>
        /// Turns the printer status attribute of an N-GET response into a kStatus value: missing
        /// counts as Normal, NORMAL gives Normal, WARNING gives Warning and is also stored in
        /// lastWarningMessage, FAILURE gives Failure, and any other text gives Unknown. For any
        /// non-NORMAL text, statusInfo is overwritten with the response's status info, which may be
        /// null.
        /// </summary>
        private int GetStatusResponse(IDataObject response)
        {
            var printerStatusStr = DAIUtil.GetStringValue(response, kPrinterStatusTag);
            if (printerStatusStr == null)
            {
                if (LogEvent.dicomConnection.isOn)
                {
                    Log.LogInfo(LogEvent.dicomConnection, "Printer status response does not contain mandatory attribute DICOM_PRINTER_STATUS. Assume that printer status is correct...");
                }
                return kStatusNormal;
            }
            // The comparison is exact and case-sensitive, so "normal" falls through to Unknown.
            if (!printerStatusStr.Equals("NORMAL"))
            {
                statusInfo = DAIUtil.GetStringValue(response, kPrinterStatusInfoTag);
                if (statusInfo != null && LogEvent.unknown.isOn)
                {
                    Log.LogInfo(LogEvent.unknown, "Printer status information: " + statusInfo);
                }
                if (printerStatusStr.Equals("WARNING"))
                {
                    lastWarningMessage = statusInfo;
                    return (kStatusWarning);
                }
                if (printerStatusStr.Equals("FAILURE"))
                {
                    return (kStatusFailure);
                }
                return (kStatusUnknown);
            }
            return (kStatusNormal);
        }

        /// <summary>
        /// Starts from the basic descriptor built from configuration, then attaches presentation
        /// contexts for the configured SOP classes in the print association context. A
        /// configuration failure and an empty SOP class list both throw FailException with the
        /// association failure code before any network activity.
        /// </summary>
        private IDICOMAssociateDescriptor CreateAssociateDescriptor()
        {
            IDICOMAssociateDescriptor associateDescr = null;
            try
            {
                associateDescr = DICOMNetworkDataRepositoryConnection.CreateBasicAssociateDescriptor(configurationData);
            }
            catch (FailException ex)
            {
                ex.ErrorCode = kErrorCodeAssociationFailure;
                throw ex;
            }
            var availableSOPs =
                (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(configurationData, kAvailableSopClassesConfigKey, false);
            // A missing configuration entry and an empty array both end association setup here.
            if (availableSOPs == null || availableSOPs.NrOfElements == 0)
            {
                String s = associateDescr.CallingAETitle + " and " + associateDescr.CalledAETitle +
                           " have NO commonly supported sop class/transfer syntax.";
                var ex = new FailException(s);
                Log.LogNonRecoverableError(LogEvent.dicomConnection, s);
                ex.ErrorCode = kErrorCodeAssociationFailure;
                throw ex;
            }
            if (LogEvent.unknown.isOn)
            {
                Log.LogInfo(LogEvent.unknown, "Associating to: " + associateDescr.TCPIPAddressURL);
            }
            var presentationCtxs = DICOMNetworkDataRepositoryConnection.CreatePresentationContexts(availableSOPs, "DICOM", Private.Interfaces.DataAccess.Repository.AssociationContextConstants.Print);
            associateDescr.PresentationContexts = presentationCtxs;
            return associateDescr;
        }

        /// <summary>
        /// Used by the list properties; reads whatever descriptor the connection currently holds.
        /// </summary>
        private void InitializeAssociationInfo()
        {
            if (!assocInfoInitialized && (connection != null))
            {
                IDICOMAssociateDescriptor associateDescr = ((IDICOMAssociate)connection).AssociateDescriptor;
                InitializeAssociationInfo(associateDescr);
            }
        }

        /// <summary>
        /// Sorts presentation contexts into proposed, accepted and rejected abstract syntaxes. The
        /// accepted and rejected lists are filled only when the descriptor reports an association,
        /// so after a failed attempt only proposedSOPs is set. The flag is raised only when
        /// contexts exist, so a descriptor without contexts leaves the lists unset and a later call
        /// tries again.
        /// </summary>
        private void InitializeAssociationInfo(IDICOMAssociateDescriptor associateDescr)
        {
            if (assocInfoInitialized)
            {
                return;
            }

            IPresentationContext[] pcs = null;
            if (associateDescr != null)
            {
                pcs = associateDescr.AllPresentationContexts;
                if (pcs != null && pcs.Length > 0)
                {
                    // Accepted syntaxes go into an OrderedCollection and rejected ones into an
                    // ArrayList, each created on first use, so either list stays null when it has
                    // no entries.
                    proposedSOPs = new ArrayList(pcs.Length);
                    int nPcs = pcs.Length;
                    for (int i = 0; i < nPcs; ++i)
                    {
                        IPresentationContext pc = pcs[i];
                        proposedSOPs.Add(pc.AbstractSyntax);
                        if (associateDescr.IsAssociated)
                        {
                            if (pc.IsAccepted)
                            {
                                if (supportedSOPs == null)
                                {
                                    supportedSOPs = new OrderedCollection();
                                }
                                supportedSOPs.Add(pc.AbstractSyntax);
                                if (LogEvent.unknown.isOn)
                                {
                                    Log.LogInfo(LogEvent.unknown, "Abstract syntax \"" + pc.AbstractSyntax + "\" accepted. ");
                                }
                            }
                            else
                            {
                                if (rejectedSOPs == null)
                                {
                                    rejectedSOPs = new ArrayList();
                                }
                                rejectedSOPs.Add(pc.AbstractSyntax);
                                if (LogEvent.unknown.isOn)
                                {
                                    Log.LogInfo(LogEvent.unknown, "Abstract syntax \"" + pc.AbstractSyntax +
                                                               "\" NOT accepted. (reason " +
                                                               pc.AcceptanceState + ")");
                                }
                            }
                        }
                    }
                    assocInfoInitialized = true;
                }
            }
        }

        /// <summary>
        /// Linear search over the accepted syntaxes using string equality; supportedSOPs must be
        /// non-null, which holds after a successful Associate.
        /// </summary>
        private bool IsSOPSupported(String sop)
        {
            int nSopclasses = supportedSOPs.Count;
            for (int i = 0; i < nSopclasses; ++i)
            {
                if (sop.Equals(supportedSOPs[i]))
                {
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Sorts a response status: the three memory codes throw NotEnoughResourcesException,
        /// success and the listed warning codes return quietly, and anything else throws
        /// FailException with ErrorCode 3 and the status as SubErrorCode. For example, 0xB602
        /// returns, 0xC602 raises the memory exception, and 0xA900 becomes a FailException with
        /// SubErrorCode 0xA900.
        /// </summary>
        private void CheckDICOMPrintResponseStatus(ushort status)
        {
            // Checked first, so these statuses never reach the generic failure branch below.
            if (status == kResponseNoMemoryAvailable ||
                        status == kResponseFilmBoxMemoryAllocation ||
                        status == kResponseImageBoxMemoryAllocation)
            {
                throw new NotEnoughResourcesException("Printer has insufficient memory.");
            }

            switch (status)
            {
                case 0x0000:
                case 0xB600:
                    break;

                default:
                    if (status == 0xB601 ||
                        status == 0xB602 ||
                        status == 0xB603 ||
                        status == 0xB604 ||
                        status == 0xB605 ||
                        status == 0xB606 ||
                        status == 0xB608 ||
                        status == 0xB609 ||
                        status == 0xB60A ||
                        status == 0x0116 ||
                        status == 0x0107)
                    {
                        return;
                    }
                    var e
                        = new FailException("Failure DICOM print response.");
                    e.ErrorCode = kErrorCodeCommandFailure;
                    e.SubErrorCode = status;
                    throw e;
            }
        }

        /// <summary>
        /// Writes a non-recoverable error under the Internal event, but only while the unknown log
        /// event is enabled; with it off, nothing is written.
        /// </summary>
        private void Report(String msg)
        {
            if (LogEvent.unknown.isOn)
            {
                Log.LogNonRecoverableError(LogEvent.Internal, msg);
            }
        }

        /// <summary>
        /// Delegates to the connection, which must implement IThrottleConnection or the cast
        /// throws.
        /// </summary>
        public void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
            ((IThrottleConnection)connection).Throttle(theThrottleType, theThrottleRateInKbps);
        }

        /// <summary>
        /// Delegates to the connection's Unthrottle, with the same cast requirement.
        /// </summary>
        public void Unthrottle()
        {
            ((IThrottleConnection)connection).Unthrottle();
        }

        /// <summary>
        /// Upper-case prefixes matched by ReportToServiceLog. Entries ending in a space need that
        /// space in the status text, so "CHECK PRINTER" matches check while "CHECKED" does not.
        /// </summary>
        private sealed class DicomPrintErrorStatusConstants
        {
            internal static readonly string mediaNotInstalled = "REQ MED NOT INST";
            internal static readonly string mediaNotAvailable = "REQ MED NOT AVAI";
            internal static readonly string empty = "EMPTY ";
            internal static readonly string supplyEmpty = "SUPPLY EMPTY";
            internal static readonly string filmJam = "FILM JAM";
            internal static readonly string filmTranspErr = "FILM TRANSP ERR";
            internal static readonly string noSupplyMgz = "NO SUPPLY MGZ";
            internal static readonly string noReceiveMgz = "NO RECEIVE MGZ";
            internal static readonly string coverOpen = "COVER OPEN";
            internal static readonly string check = "CHECK ";
            internal static readonly string chemicalsEmpty = "CHEMICALS EMPTY";
            internal static readonly string chemicalsLow = "CHEMICALS LOW";
            internal static readonly string receiverFull = "RECEIVER FULL";
        }
    }
}
