using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using System;
using System.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.IO.Wrappers;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{

   /// <summary>
   /// Connection class which deals with a DICOM network association. It must handle
   /// the low level DICOM reading/writing over the association and CharacterSet conversions.
   /// </summary>
   public class DICOMNetworkConnection : DICOMAccessLevelConnection, IDICOMAssociate, IDataObjectInput,IDataObjectOutput, IDICOMNetworkStreamInput, IGetVolumeLabel, IWriteByteStream, IDICOMForceReassociate, IImportContext, ISessionID, IDICOMConnection
   {
      /// <summary>
      /// Wait before associating for retry. Defaults to -1.
      /// Set with the property '''WaitBeforeAssociatingForRetry'''
      /// </summary>
      private int waitBeforeAssociatingForRetry = -1;

      /// <summary>
      /// Byte limit before write, in bytes. Defaults to 2048, can be overruled
      /// by the property bundle.
      /// </summary>
      private int sendThresholdStreamBuffer = 2048;
      /// <summary>
      /// Buffer allocation limit, in bytes. Defaults to 8192, can be overruled
      /// by the property bundle.
      /// </summary>
      private int highLimitStreamBufferSize = 8192;
      /// <summary>
      /// Maximum size of individual writes, in bytes. Defaults to 65536, can be
      /// overruled by the property bundle.
      /// </summary>
      private int streamBufferMaxSend = 65536;
      /// <summary>
      /// Fallback buffer size, used if neither peer nor own association descriptor
      /// indicates a maximum PDU length. Defaults to 1024, can be overruled by the
      /// property bundle.
      /// </summary>
      private int defaultStreamBufferSize = 1024;

      /// <summary>
      /// The stream level connection which also implements IDICOMAssociate.
      /// It implements the association semantics and handling of association property accessors.
      /// </summary>
      private DICOMNetworkStreamConnection streamConnection;
      /// <summary>
      /// The association descriptor which has been last negotiated.
      /// </summary>
      private IDICOMAssociateDescriptor assocDesc;

      /// <summary>
      /// An instance of the default transfersyntax used to transfer the command set
      /// </summary>
      private IDICOMTransferSyntax defaultTransferSyntax;

      /// <summary>
      /// The default buffer stream(in outgoing direction).
      /// This is always created in Associate/FinishAssociate. Both call SetupDefaultStreamBuffer.
      /// This method creates the buffer for outgoing traffic.
      /// </summary>
      private BufferedByteOutputStream defaultBufferStream;

      /// <summary>
      /// The SOP class UID and presentation context id used most recently.
      /// </summary>
      private string recentlyUsedSOPUID;
      private int recentlyUsedPresentationContextId;
      //Flag for the presentation context ID...
      private bool presCtxIdSet = false;

      // Device Structure Table variables.
      private bool forceReassociate = false;
      private bool importContext = false;
      private bool importContextTransferInProgress = false;

      /// <summary>
      /// Keeps track whether the association descriptor has been logged already.
      /// </summary>
      private bool alreadyLoggedDICOMAsscDesc;

      // since this is called also by derived classes, must read properties
      /// <summary>
      /// Constructor. Reads properties and constructs the associated dependent
      /// objects.
      /// </summary>
      public DICOMNetworkConnection()
      {
            LoadProperties("Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.Properties.DICOMNetworkAccessLevelBundle");
         streamConnection = new DICOMNetworkStreamConnection();

         try
         {
            // implicit little endian transfer syntax
            defaultTransferSyntax = new DICOMTransferSyntax();
            defaultTransferSyntax.InitFromUID("1.2.840.10008.1.2");
         }
         catch (DICOMException e)
         {
            Log.LogWarning(LogEvent.associateDetails, "DICOMException " + e.StackTrace, e);
            throw new FailException("Default transferSyntax unknown", e);
         }
      }

      /// <summary>
      /// Reads the component level properties.
      /// </summary>
      /// <param name="properties"> The property list.</param>
      protected override void ReadPropertiesSpecific(PropertyBundle properties)
      {
         // stream buffer related properties
         object propertyValue;

         propertyValue = properties["sendThresholdStreamBuffer"];
         if (propertyValue != null)
         {
            sendThresholdStreamBuffer = (int)propertyValue;
         }
         propertyValue = properties["highLimitStreamBufferSize"];
         if (propertyValue != null)
         {
            highLimitStreamBufferSize = (int)propertyValue;
         }

         propertyValue = properties["streamBufferMaxSend"];
         if (propertyValue != null)
         {
            streamBufferMaxSend = (int)propertyValue;
         }
         propertyValue = properties["defaultStreamBufferSize"];
         if (propertyValue != null)
         {
            defaultStreamBufferSize = (int)propertyValue;
         }
      }

      /// <summary>
      /// This method is called after the association has been established.
      /// It creates a default stream for outgoing traffic.
      ///
      /// Note: Since the closing of output streams is intensional, we base
      /// our check on the association read active flag. I.e. when the
      /// write is active the underlying association streams are enabled
      /// for write actions. If these streams are used for non DAI
      /// writes etc. stream errors may occur...
      /// </summary>
      private void SetupDefaultStreamBuffer()
      {
            // A new buffer is made on every call, so limits from an earlier association are not
            // carried over.
            defaultBufferStream = new BufferedByteOutputStream();

            // keeps state if we read the peers buffer size from
            // the association descriptors...
            bool peerBufferSizeKnown = true;

            try
            {
                // The buffer writes through the stream connection, so the buffer must be rebuilt
                // whenever that connection's association is renewed.
                defaultBufferStream.OutputStream = streamConnection;

                // special but valid value are 0 and maxuint, both physically
                // indicate they are not configured..
                // if peerMaxDataPDULength is not defined, we need
                // to use our own propertyValue....
                int receiveBufferSize = assocDesc.PeerMaxDataPDULength;
                // Zero and int.MaxValue both mean the limit was not configured, so the peer's
                // limit is tried first, then our own, and only then the property default.
                if (receiveBufferSize == 0 || receiveBufferSize == int.MaxValue)
                {
                    receiveBufferSize = assocDesc.MaxDataPDULength;
                    if (receiveBufferSize == 0 || receiveBufferSize == int.MaxValue)
                    {
                        // With no known limit the buffer is sized from defaultStreamBufferSize,
                        // and MaxSend below uses streamBufferMaxSend instead of the derived size.
                        receiveBufferSize = defaultStreamBufferSize;
                        peerBufferSizeKnown = false;
                    }
                }
                // adjust required space for asynch writes
                int highLimitOutBufferSize = receiveBufferSize - 6;

                // make sure that maxBufferSize....fits in the pdu cycle
                int sendBufferSize = (peerBufferSizeKnown) ? highLimitOutBufferSize : streamBufferMaxSend;
                if (sendBufferSize > streamBufferMaxSend)
                {
                    sendBufferSize = streamBufferMaxSend;
                }
                defaultBufferStream.MaxSend = sendBufferSize;

                // Capacity is capped by highLimitStreamBufferSize. Example: 16378 becomes 8192,
                // but 1018 stays 1018.
                if (highLimitOutBufferSize > highLimitStreamBufferSize)
                {
                    highLimitOutBufferSize = highLimitStreamBufferSize;
                }
                defaultBufferStream.MaxCapacity = highLimitOutBufferSize;

                // The send threshold may not exceed the capacity. Example: 2048 against a capacity
                // of 1018 becomes 1018; against 8192 it stays 2048.
                int thresholdOutBufferSize = sendThresholdStreamBuffer;
                if (thresholdOutBufferSize > highLimitOutBufferSize)
                {
                    thresholdOutBufferSize = highLimitOutBufferSize;
                }
                defaultBufferStream.SendThreshold = thresholdOutBufferSize;
            }
            catch (IOException e)
            {
                Log.LogWarning(LogEvent.associateDetails, "IO Exception" + e.StackTrace, e);
                throw new FailException("Failed to setup defaultBufferStream", e);
            }
        }

      /// <summary>
      /// Log the association state..
      /// </summary>
      private void LogAssociationState()
      {
         if (!alreadyLoggedDICOMAsscDesc)
         {
            // Logs only when the stateDetails event is off and the
            // DICOMNetworkSuppressStateDetails setting is false. The flag below limits this to one
            // descriptor dump per association.
            if (!(LogEvent.stateDetails.isOn || BootStrapping.Wall.RootGetBoolean("DICOMNetworkSuppressStateDetails", false)))
            {
               Log.LogInfo(LogEvent.stateDetails, AssociateDescriptor.ToString());
               alreadyLoggedDICOMAsscDesc = true;
            }
         }
      }


      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual bool Associate(IDICOMAssociateDescriptor descriptor, ITCPIPNetworkConnection tcpPort)
      {
         // Cleared so that each new association gets its descriptor logged once.
         alreadyLoggedDICOMAsscDesc = false;

         try
         {
            // assocDesc is taken from the stream connection after the call, so it reflects the
            // descriptor actually negotiated rather than the one passed in.
            bool associated = streamConnection.Associate(descriptor, tcpPort);

            // set members, acceptor is done with separate methods..
            assocDesc = AssociateDescriptor;

            // The send buffer is only sized when the association succeeded, because it depends on
            // the negotiated PDU lengths.
            if (associated)
            {
               SetupDefaultStreamBuffer();
            }

            LogAssociationState();
            return associated;
         }
         catch (System.IO.IOException)
         {
            // log for info eminent failure if talking AE....
            LogAssociationState();
            throw;
         }
      }
      public virtual bool Associate(IDICOMAssociateDescriptor descriptor)
      {
         // A null port is passed on to the stream connection.
         return this.Associate(descriptor, null);
      }
      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual IDICOMAssociateDescriptor WaitForAssociate(ITCPIPNetworkConnection tcpPort, uint ARTIMTimeoutSeconds)
      {
         return streamConnection.WaitForAssociate(tcpPort, ARTIMTimeoutSeconds);
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual bool FinishAssociate(IDICOMAssociateDescriptor descriptor)
      {
         try
         {
            // Acceptor side: completes an association received through WaitForAssociate, then
            // sizes the send buffer the same way Associate does.
            bool associated = streamConnection.FinishAssociate(descriptor);
            // set members, acceptor is done with separate methods..
            assocDesc = AssociateDescriptor;

            if (associated)
            {
               SetupDefaultStreamBuffer();
            }
            LogAssociationState();
            return associated;
         }
         catch (System.IO.IOException)
         {
            // log for info eminent failure if talking AE....
            LogAssociationState();
            throw;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void RejectAssociate(byte rejectResult, byte rejectSource, byte rejectReason)
      {
         try
         {
            // The state is logged after the reject as well, so rejected requests appear in the
            // log.
            streamConnection.RejectAssociate(rejectResult, rejectSource, rejectReason);
            LogAssociationState();
         }
         catch (System.IO.IOException)
         {
            // log for info eminent failure if talking AE....
            LogAssociationState();
            throw;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual IDICOMAssociateDescriptor AssociateDescriptor 
      {
         get
         {
            return streamConnection.AssociateDescriptor;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void Release()
      {
         // attention, streamconnection will bypass this method....
         streamConnection.Release();
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void Abort()
      {
         streamConnection.Abort();
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void Abort(byte abortReason)
      {
         streamConnection.Abort(abortReason);
      }

      #region IDICOMForceReassociate Members

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public bool ForceReassociate
      {
          set
          {
              forceReassociate = value;
          }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public int WaitBeforeAssociatingForRetry
      {
         set
         {
            waitBeforeAssociatingForRetry = value;
         }
      }

      #endregion

      #region IImportContext Members

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual bool ImportContext
      {
          get
          {
              return importContext;
          }
          set
          {
              importContext = value;
          }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual bool TransferInProgress
      {
          get
          {
              return importContextTransferInProgress;
          }
          set
          {
              importContextTransferInProgress = value;
          }
      }

      #endregion

      // **************************************
      // Beg: IDataObjectInput, IDataObjectOutput
      // **************************************

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void ReadDataObject(IDataObjectModify dataObject)
      {

         // assocDesc is only valid once an association exists, so this check must come before any
         // use of it.
         if (!streamConnection.EnsureIsAssociated())
         {
                    throw new NoConnectionException("Association does not Exist");
         }

         // A requestor marks the read as active before waiting for the next object; an acceptor
         // does so only after the object has arrived.
         if (!assocDesc.IsAssociationAcceptor)
         {
            streamConnection.AssociationReadActive = true;
         }

         if (LogEvent.dicomMessageTracking.isOn)
         {
            Log.LogInfo(LogEvent.dicomMessageTracking, "Read request Dicom message");
         }

         // whether we have to read a command or a data set
         // this method reads the next dataObject's "control flag" from the association
         // the control flag can be set with (public) property 'CmdFlag' which is implemented in the
         // DICOMNetworkStreamConnection (Layer below this one)
         // it puts the received value in the layer below this one....
         streamConnection.WaitForNextObject();
         if (assocDesc.IsAssociationAcceptor)
         {
            streamConnection.AssociationReadActive = true;
         }
         // Determine which PresentationContextId and Transfer Syntax is to be used for reading a
         // data set (archiving to disk)
         bool cmdFlagRecv = streamConnection.CmdFlag;

         // use
         IDICOMTransferSyntax transferSyntax = (cmdFlagRecv) ? defaultTransferSyntax
               : ((INegotiatedContext)assocDesc).GetTransferSyntax(streamConnection.PresentationContextId);

         // These settings are applied to the shared syntax instance on every read, so values from
         // a previous read never linger.
         transferSyntax.PreferredCharacterSets = preferredCharacterSets;
         transferSyntax.ReplaceUnknownCharacterSets = replaceUnknownCharacterSets;
         transferSyntax.AllowIllegalDICOM = allowIllegalDICOM;
         transferSyntax.LogIllegalDICOM = logIllegalDICOM;

         DICOMDataObjectInputStream dicomInputStream = new DICOMDataObjectInputStream(streamConnection, ((IGetDataDictionary)dataObject).Dictionary);
         dicomInputStream.TransferSyntax = transferSyntax;

         // carry over some properties... to this stream...
         dicomInputStream.MakeIllegalCharsAsQuestionMark = allowIllegalDICOM;
         dicomInputStream.BulkDataChunkSize = this.bulkDataChunkSize;
         dicomInputStream.BulkDataFactory = this.bulkDataFactory;

         dicomInputStream.DecodeValuesOnTheFly = this.decodeValuesOnTheFly;
         dicomInputStream.SetLazyBulkData = this.lazyBulkDataEnabled;

         // set importContext...
         dicomInputStream.ImportContext = importContext;

          dicomInputStream.ReadDataObject(dataObject);

         // if datalog enabled, log it
         DICOMNetworkLogger networkLogger = streamConnection.DICOMLogger;
         // Dumps are written only after a complete object has been read, and are tagged as a
         // command or data set by the received flag.
         if (networkLogger != null)
         {
             if (networkLogger.DICOMLogEnabled)
             {
                 if (cmdFlagRecv)
                 {
                     networkLogger.CreateDICOMCmdLog((IDataObject)dataObject, LogAction.recv);
                 }
                 else
                 {
                     networkLogger.CreateDICOMDataLog((IDataObject)dataObject, LogAction.recv);
                 }
             }
         }

         // Cleared only after a read completes normally.
         streamConnection.AssociationReadActive = false;
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual void WriteDataObject(IDataObject dataObject)
      {
         // check if forcing Association is enabled, and a command set is to be sent.
         // The check is to be made only for a fresh association.
         // Just dont force it on an ongoing assoc.
         // 0x00000100: command field
         bool dataSetControl = dataObject.HasAttribute(0x00000100u);
         // A reassociation is forced only when it is enabled and the object is a command set,
         // never in the middle of a data set transfer.
         bool forceAssoc = (this.forceReassociate ? dataSetControl : false);

         if (!streamConnection.EnsureIsAssociated(forceAssoc, waitBeforeAssociatingForRetry))
         {
            throw new DICOMException("Association does not Exist");
         }

         // A forced reassociation resets the stream connection, so the send buffer must be resized
         // for the new PDU limits before writing.
         if (forceAssoc)
         {
            // stream connection has reset the defaults
             SetupDefaultStreamBuffer();
         }

         streamConnection.AssociationWriteActive = true;
         // Cleared before each object; the output stream marks the last fragment itself.
         streamConnection.LastFragmentFlag = false;

         DICOMDataObjectOutputStream dicomOutputStream = new DICOMDataObjectOutputStream(defaultBufferStream, ((IGetDataDictionary)dataObject).Dictionary);
         // maybe optional if no Value for Length Attribute specified,...
         if (this.writeSQExplicitLength != null)
         {
             dicomOutputStream.WriteSQExplicitLength = this.writeSQExplicitLength;
         }

         IDICOMTransferSyntax transferSyntax = null;

         // For a command set, assuming by then the association has taken place, fetch the PresentationCntxtId
         // based on the affected or requested SOP class UID.
         // presCtxIdSet = true indicates that PresentationContext Id has been set by callers.
         if (dataSetControl)
         {
            // Fetch the Control flag attribute value using our method to handle negative value
            int controlFlag = DAIUtil.GetIntegerValue(dataObject, ((IGetDataDictionary)dataObject).Dictionary, 0x00000100u);
            // If presentation context id has already been set use it. Dont enter here.
            if ((presCtxIdSet == false) && (controlFlag != 0x0FFF))
            {
               // These are reset before the lookup so that a missing UID, which throws below, does
               // not leave a stale context id in place.
               recentlyUsedSOPUID = null;
               recentlyUsedPresentationContextId = -1;

               // Fetch the aff/req sop class UID (0x00000002: affected, 0x00000003: requested)
               string affectedSOPClassUID = DAIUtil.GetStringValue(dataObject, 0x00000002u);
               if (affectedSOPClassUID == null)
               {
                  // The requested UID is used only when no affected UID is present.
                  affectedSOPClassUID = DAIUtil.GetStringValue(dataObject, 0x00000003u);
               }

               // Need to know which pCtxId is used for the transfer
               // Find this pCtxId based on the affected/requested sop class uid found
               // This sopClass uid must be present.
               if (affectedSOPClassUID == null)
               {
                  throw new DICOMException("DICOM_AFFECTED_SOP_CLASS_UID/DICOM_REQUESTED_SOP_CLASS_UID not present.....");
               }

               recentlyUsedSOPUID = affectedSOPClassUID;
               // The id found here is stored for the data set that follows, which has no command
               // field and reuses it.
               int pctxId = ((INegotiatedContext)assocDesc).GetPresentationContextId(recentlyUsedSOPUID);
               recentlyUsedPresentationContextId = pctxId;
            }
            // set our members with our choice..for associate descriptor methods....
            streamConnection.PresentationContextId = recentlyUsedPresentationContextId;
            // the command set is always sent with implicit little endian
            transferSyntax = new DICOMTransferSyntax();
            // A new instance is created for each command, so settings on it do not affect
            // defaultTransferSyntax.
            transferSyntax.InitFromUID("1.2.840.10008.1.2");
         }
         else
         {
            // Now, presentation context is available...no need to fetch again.....
            // Get transfersyntax from our presentation context list....the one last built
            transferSyntax = ((INegotiatedContext)assocDesc).GetTransferSyntax(recentlyUsedPresentationContextId);
         }

         if (LogEvent.dicomMessageTracking.isOn)
         {
            Log.LogInfo(LogEvent.dicomMessageTracking, "Write request Dicom " + (dataSetControl ? "commandSet" : "dataSet") + "message");
         }

            // set properties on input and output streams
            transferSyntax.PreferredCharacterSets = preferredCharacterSets;

            // when using nonstandard transfer syntaxes, 'cmdFlag' is required to determine the correct transfer syntax used
            streamConnection.CmdFlag = dataSetControl;

         // Add the Group length attributes according to type of data.
         transferSyntax.AddGroupLengthAttributes = (dataSetControl) ? addCmdGroupLengthAttributes : addDataGroupLengthAttributes;

            // pass the bot flag to the dicom outputstream, (if it was explicit set)
         // the effect is this flag is passed to the DICOMSegmentOutputStream created in DICOMDataObjectOutputStream (above)
            // if we would not retain the BOT, subframeid of the datasetfragments takes the lead to create the BOT...
         if (this.explicitGenerateBotOnCompress)
         {
             dicomOutputStream.CreateBotOnCompress = generateBotOnCompress;
         }
        
          dicomOutputStream.TransferSyntax = transferSyntax;
          dicomOutputStream.BulkDataChunkSize = this.bulkDataChunkSize;
          dicomOutputStream.ProgressListener = this.progressListener;

          // Settings must all be in place before this call, since the object is encoded and sent
          // inside it.
          dicomOutputStream.WriteDataObject(dataObject);

         // if datalog enabled, log it
         DICOMNetworkLogger networkLogger = streamConnection.DICOMLogger;
         if (networkLogger != null)
         {
             if (networkLogger.DICOMLogEnabled)
             {
                 if (dataSetControl)
                 {
                     networkLogger.CreateDICOMCmdLog(dataObject, LogAction.send);
                 }
                 else
                 {
                     networkLogger.CreateDICOMDataLog(dataObject, LogAction.send);
                 }
             }
         }

         streamConnection.AssociationWriteActive = false;
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual IByteInputStream NetworkInputStream
      {
         get
         {
            // Waits for the next object's header and returns the raw connection, so the caller
            // reads the undecoded bytes of that object.
            if (! streamConnection.EnsureIsAssociated())
            {
                throw new DICOMException("Association does not Exist");
            }
            streamConnection.WaitForNextObject();
            return streamConnection;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual string TransferSyntax 
      {
         get
         {
            if (!streamConnection.EnsureIsAssociated())
            {
                throw new DICOMException("Association does not Exist");
            }
            // Uses the context id of the most recently received or sent PDU.
            string tranferSyntax = ((INegotiatedContext)assocDesc).GetTransferSyntaxUID(streamConnection.PresentationContextId);
            return tranferSyntax;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual string AssociationID
      {
         get
         {
            if (!streamConnection.EnsureIsAssociated())
            {
                throw new DICOMException("Association does not Exist");
            }

            string association = ((IDICOMAssociate)streamConnection).AssociateDescriptor.AssociationID;
            return association;
         }
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public virtual String VolumeLabel
      {
         get
         {
            // The peer address serves as the volume label; assocDesc must have been set by a prior
            // association.
            return assocDesc.TCPIPAddressURL;
         }
      }
      /// <summary>
      /// Set the presentation context id manually, before transfer, so no search is involved in DICOMTransferSyntax.
      /// Note -1 value means we will not use presCtxIdSet, we will use legacy stuff to search for pCtxId.
      /// </summary>
      public virtual int PresContextId
      {
          set
          {
              // The flag keeps this id in use for later command sets until WriteByteStream clears
              // it.
              recentlyUsedPresentationContextId = value;
              presCtxIdSet = true;
          }
      }

      /// <summary>
      /// Write a raw ByteStream into the association.
      /// Will read from the provided input stream much as reading from the stream directly would.
      /// </summary>
      public virtual void WriteByteStream(IByteInputStream inputStream)
      {
         if (LogEvent.dicomMessageTracking.isOn)
         {
            Log.LogInfo(LogEvent.dicomMessageTracking, "Writing the ByteStream without Encoding.");
         }

         byte[] buffer = null;

         try
         {
            if (!streamConnection.EnsureIsAssociated())
            {
                throw new DICOMException("Association does not Exist");
            }

            streamConnection.AssociationWriteActive = true;
            streamConnection.LastFragmentFlag = false;
            // A raw stream is always sent as a data set on the most recently used presentation
            // context.
            streamConnection.CmdFlag = false;
            // set our members with our choice..this also updates our associate descriptor....
            streamConnection.PresentationContextId = recentlyUsedPresentationContextId;
            // the last part fragment of the InputStream must be detected using EndOfStream
            bool success = false;
            int bufferLength;
            // The copy buffer size comes from configuration and defaults to 32 KB; the cache may
            // return a larger array, but only copyBufferSize bytes are requested per read.
            int copyBufferSize = BootStrapping.Wall.RootGetInt("DICOMCopy", "CopyBufferSize", 32 * 1024);

            buffer = ByteArrayCacheLargeEnough.Cache.Alloc(copyBufferSize);
            while (!success)
            {
               try
               {
                   bufferLength = inputStream.ReadBytesAvailable(copyBufferSize, 0, buffer);
                  // The buffer's transfer syntax is set once, from the current context, the first
                  // time it is empty.
                  if (String.IsNullOrEmpty(defaultBufferStream.TransferSyntax))
                  {
                     defaultBufferStream.TransferSyntax = ((INegotiatedContext)assocDesc).GetTransferSyntaxUID(recentlyUsedPresentationContextId);
                  }
               }
               catch (Exception e)
               {
                  // Any read failure is wrapped with code 4099; the finally block still returns
                  // the buffer to the cache.
                  throw new FailException("Exception while Reading the InputStream", e, 4099);
               }

               // EndOfStream is checked after each read, so the last chunk read is sent with
               // WriteFinalBytes to close the final fragment.
               if (inputStream.EndOfStream)
               {
                  success = true;
                   defaultBufferStream.WriteFinalBytes(bufferLength, 0, buffer);
               }
               else
               {
                   defaultBufferStream.WriteBytes(bufferLength, 0, buffer);
               }
            }
         }
         finally
         {
            if (buffer != null)
            {
               ByteArrayCacheLargeEnough.Cache.Free(ref buffer);
            }

            // Always cleared, even on failure, so the next command set looks up its context again.
            presCtxIdSet = false;
            // if dataLog is enabled, log the dataObject and the transfersyntax
            DICOMNetworkLogger networkLogger = streamConnection.DICOMLogger;
            if (networkLogger != null)
            {
               if (networkLogger.DICOMLogEnabled)
               {
                  string fileName = null;
                  // Only file inputs are logged, because the dump needs a file name.
                  if (inputStream is FileConnection)
                  {
                     fileName = ((FileConnection)inputStream).FileName;
                     IDICOMTransferSyntax syntax = ((INegotiatedContext)assocDesc).GetTransferSyntax(recentlyUsedPresentationContextId);
                     networkLogger.CreateDICOMDataLog(fileName, LogAction.send, syntax.TransferSyntaxUID);
                  }
               }
            }
         }
         streamConnection.AssociationWriteActive = false;
      }
      
      /// <summary>
      /// set the timeout read (in seconds) on stream level 
      /// </summary>
      public virtual int TimeoutSeconds
      {
         set
         {
            streamConnection.TimeoutSeconds = value;
         }
      }

      // **************************************
      // End: IDataObjectInput, IDataObjectOutput
      // **************************************
      /// <summary>
      /// See interface documentation.
      /// </summary>
      public override string SessionID
      {
         get
         {
            return sessionStoreID;
         }
         set
         {
            sessionStoreID = value;
            // Passed on only when the id is not null; a null id is stored here but leaves the
            // stream connection's id unchanged.
            if (streamConnection != null)
            {
               if (streamConnection != null && sessionStoreID != null)
               {
                        ((ISessionID)streamConnection).SessionID = sessionStoreID;
               }
            }
         }
      }

      #region IThrottleConnection METHODS

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public override void Throttle(ThrottleType theThrottleType, Int32 theThrottleRateInKbps)
      {
            ((IThrottleConnection) streamConnection).Throttle(theThrottleType, theThrottleRateInKbps);
      }

      /// <summary>
      /// See interface documentation.
      /// </summary>
      public override void Unthrottle()
      {
          ((IThrottleConnection)streamConnection).Unthrottle();
      }

      #endregion
   }
}
