/*
 * Multiplexes one DICOM network connection. Association, configuration and outgoing writes go
 * straight through to an inner connection, while incoming requests are read by a background
 * thread. After a successful Associate, two bounded queues are created and the reader is started.
 * The reader reads a command object, keeps reading objects until the request is complete, and then
 * pushes the request to the event queue if its command field is 0x0100 or to the command queue
 * otherwise. Callers use ReadCommandDataPairWithType, which pops from the matching queue, moves
 * the attributes into the caller's objects and checks the type. Release, both Abort overloads,
 * FinishAssociate and Interrupt interrupt the reader, and the reader's finally block stops and
 * clears both queues under the connection lock.
 */
using System;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
   /// <summary>
   /// This <code>DICOMConnection</code> multiplexes a DICOM network connection.
   /// A reader thread reads incoming requests and queues event reports and other
   /// commands separately, so that they can be processed in parallel.
   /// </summary>
   public class DICOMMultiplexedNetworkConnection : IGetDataDictionary, IDICOMConnection, IDICOMAssociate, ISetDictionary, IDICOMMultiplexedNetworkConnection, IDataObjectOutput, IConfigBulkDataFactory, IConfiguration, ISessionID, IThrottleConnection
   {
      /// <summary>
      /// Only requests with this command field are routed to the event queue, both when the reader
      /// pushes and when a caller pops.
      /// </summary>
      private const ushort EVENT_REPORT_RQ = 0x0100;
      /// <summary>
      /// Sentinel returned by GetRequestType when the command field is missing. ToHexString prints
      /// it as "ffff".
      /// </summary>
      private const short UNKNOWN_REQUEST = -1;
      /// <summary>
      /// The DICOM Command Field tag (0000,0100), read from every incoming command object.
      /// </summary>
      private const uint DICOM_COMMAND_FIELD = 0x00000100;

      /// <summary>
      /// Created in the constructor and never replaced. Every forwarding member goes through it.
      /// </summary>
      private DICOMNetworkConnection connection;
      private DICOMObjectReader reader;
      private IDataDictionary dictionary=null;
      /// <summary>
      /// Both queues are null until Associate succeeds and are set back to null by
      /// StopReadingRequests. Popping while a queue is null ends up as the "Connection closed"
      /// IOException.
      /// </summary>
      private BoundedObjectQueue commandQueue;
      private BoundedObjectQueue eventQueue;
      /// <summary>
      /// Only stored and returned through SessionID. Nothing else in this class reads it.
      /// </summary>
      protected string sessionStoreID = null;

      public DICOMMultiplexedNetworkConnection() : base()
      {
         connection = new DICOMNetworkConnection();
      }
		
      /// <summary>
      /// Each queue is stopped and its field cleared, so the next successful Associate creates
      /// fresh queues. It is called by the reader on an unknown request type and from the reader's
      /// finally block.
      /// </summary>
      private void StopReadingRequests()
      {
         if (commandQueue != null)
         {
            commandQueue.Stop();
            commandQueue = null;
         }
         if (eventQueue != null)
         {
            eventQueue.Stop();
            eventQueue = null;
         }
      }

      #region IDataDictionary Members

      /// <seealso cref="ISetDictionary.Dictionary"/>
      public virtual IDataDictionary Dictionary
      {
         get
         {
            return dictionary;
         }
         set
         {
            dictionary = value;
         }
      }

      /// <seealso cref="IGetDataDictionary.DataDictionaryIdIssuer"/>
      public virtual String DataDictionaryIdIssuer
      {
         get
         {
            // Requires Dictionary to have been set to an object that implements
            // IGetDataDictionary. Otherwise this throws NullReferenceException or
            // InvalidCastException, and the same holds for the two getters below.
            return ((IGetDataDictionary)dictionary).DataDictionaryIdIssuer;
         }
      }

      /// <seealso cref="IGetDataDictionary.DataDictionaryIdModality"/>
      public virtual String DataDictionaryIdModality
      {
         get
         {
            return ((IGetDataDictionary)dictionary).DataDictionaryIdModality;
         }
      }

      /// <seealso cref="IGetDataDictionary.DataDictionaryIdVersion"/>
      public virtual String DataDictionaryIdVersion
      {
         get
         {
            return ((IGetDataDictionary)dictionary).DataDictionaryIdVersion;
         }
      }
      #endregion

      #region IConfiguration Members

      /// <seealso cref="IConfiguration.ConfigurationData"/>
      public virtual IDataObject ConfigurationData
      {
         get
         {
            return connection.ConfigurationData;
         }
         set
         {
            connection.ConfigurationData = value;
         }
      }

      #endregion

      #region IConnection Members
      #region IDICOMAssociate Members
		
      /// <seealso cref="IDICOMAssociate.Associate"/>
      public virtual bool Associate(IDICOMAssociateDescriptor d)
      {
         // Queues and reader are set up only when the inner association succeeds. A failed
         // Associate starts nothing.
         bool isOk = connection.Associate(d);

         if (isOk)
         {
            // This is the same lock the reader's finally block takes, so setup here cannot
            // interleave with a reader cleaning up.
            lock (this)
            {
               // Existing queues are kept on a repeated Associate. Their 100-entry bound limits
               // how many complete requests can wait unread.
               if (commandQueue == null)
               {
                  // maximum 100 commands can be queued
                  commandQueue = new BoundedObjectQueue(100);
               }
               if (eventQueue == null)
               {
                  // maximum 100 events can be queued
                  eventQueue = new BoundedObjectQueue(100);
               }
               // A reader that is still running is reused, so a second successful Associate does
               // not start a second thread.
               if (reader == null)
               {
                  // The thread is started after the queues exist, so every request read has a
                  // queue to go to.
                  reader = new DICOMObjectReader(this);
                  reader.Start();
               }
            }
         }
         return isOk;
      }

      /// <seealso cref="IDICOMAssociate.FinishAssociate"/>
      public virtual bool FinishAssociate(IDICOMAssociateDescriptor d)
      {
         // The inner connection finishes first. The queues are not stopped here but by the
         // reader's finally block once its thread exits.
         bool isOk = connection.FinishAssociate(d);

         if (reader != null)
         {
            reader.Interrupt();
            // Clearing the field before the thread ends lets that thread's finally block pass its
            // reader == null check and clear the queues.
            reader = null;
         }
		
         return isOk;
      }
		
      /// <seealso cref="IDICOMAssociate.WaitForAssociate"/>
      public virtual IDICOMAssociateDescriptor WaitForAssociate(ITCPIPNetworkConnection tcpPort, uint ARTIMTimeoutSeconds)
      {
         return connection.WaitForAssociate(tcpPort, ARTIMTimeoutSeconds);
      }
		
      /// <seealso cref="IDICOMAssociate.RejectAssociate"/>
      public virtual void RejectAssociate(byte	rejectResult,	byte	rejectSource,	byte rejectReason)
      {
         connection.RejectAssociate(rejectResult, rejectSource, rejectReason);
      }
		
      /// <seealso cref="IDICOMAssociate.AssociateDescriptor"/>
      public virtual IDICOMAssociateDescriptor AssociateDescriptor
      {
         get
         {
            return connection.AssociateDescriptor;
         }
      }
		
      #endregion

      /// <seealso cref="IDICOMConnection.Release"/>
      public virtual void Release()
      {
         if (reader != null)
         {
            reader.Interrupt();
            reader = null;
         }

         // The reader is interrupted before the connection is released. If its pending read then
         // fails with an IOException, the reader sees isInterrupted and stops without logging a
         // warning.
         connection.Release();
      }

      /// <seealso cref="IDICOMConnection.Abort()"/>
      public virtual void Abort()
      {
         if (reader != null)
         {
            reader.Interrupt();
            reader = null;
         }

         connection.Abort();
      }
		
      /// <seealso cref="IDICOMConnection.Abort(byte)"/>
      public virtual void Abort(byte abortReason)
      {
         if (reader != null)
         {
            reader.Interrupt();
            reader = null;
         }

         connection.Abort(abortReason);
      }

      /// <seealso cref="IDataObjectOutput.WriteDataObject"/>
      public virtual void WriteDataObject(IDataObject dataObject)
      {
         connection.WriteDataObject(dataObject);
      }
      #endregion
      
      private String ToHexString(short val)
      {
         // The value is cast to ushort so that negative values print unsigned. For example, -1
         // gives "ffff" and 0x0100 gives "100".
         return Convert.ToString((ushort)val, 16);
      }

      private bool ValidRequestType(ushort requestType, IDataObject commandObject)
      {
         // Both sides are compared as short. For example, an expected 0x0100 against a received
         // 0x0001 logs "expected 100, but received request type1" and returns false.
         short cmd = GetRequestType(commandObject);
         if (cmd != (short)requestType)
         {
            Log.LogWarning(LogEvent.unknown, "DICOM protocol error, expected " + ToHexString((short)requestType) + 
               ", but received request type" + ToHexString(cmd));
            return false;
         }
         return true;
      }

      /// <seealso cref="IDICOMMultiplexedNetworkConnection.ReadCommandDataPairWithType"/>
      public virtual void ReadCommandDataPairWithType(ushort requestType, IDataObjectModify commandObject, IDataObjectModify dataObject)
      {
         if (LogEvent.unknown.isOn)
            Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: waiting for requestType" + ToHexString((short)requestType));
         DICOMReadRequest request = null;
         try
         {
            // Mirrors the reader's routing: only event reports are taken from the event queue, and
            // every other request type shares the command queue.
            if (requestType == EVENT_REPORT_RQ)
            {
               request = (DICOMReadRequest) eventQueue.Pop();
            }
            else
            {
               request = (DICOMReadRequest) commandQueue.Pop();
            }
         } 
         catch (Exception e)
         {
            // Any failure to pop becomes an IOException with the original as its inner exception.
            // This includes popping a null queue before Associate or after StopReadingRequests.
            throw new IOException("Connection closed",e);
         }
         if (LogEvent.unknown.isOn)
            Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: received requestType" + ToHexString((short)requestType));
         // Copy attributes from objects
         IDataObject resultCommandObject = request.CommandObject;
         // The attributes are moved before the type check because the check reads the caller's
         // command object. On a mismatch the popped request is already consumed and its command
         // attributes are in the caller's object, but the data object is left unmoved.
         if ((resultCommandObject != null) && (commandObject != null))
         {
            DAIUpdateUtil.MoveAllAttributes(resultCommandObject, (IDataObject)commandObject);
         }
         if (!ValidRequestType(requestType, (IDataObject)commandObject))
         {
            throw new IOException("Protocol error, request type mismatch");
         }
         IDataObject resultDataObject = request.DataObject;
         if ((resultDataObject != null) && (dataObject != null))
         {
            DAIUpdateUtil.MoveAllAttributes(resultDataObject, (IDataObject)dataObject);
         }
      }

      /// <summary>
      /// Stops the reader the same way Release does but leaves the inner connection open.
      /// </summary>
      public virtual void Interrupt()
      {
         if (reader != null)
         {
            reader.Interrupt();
            reader = null;
         }
      }
      /// <summary>
      /// Owns a single thread that fills the outer connection's queues. It stops when its flag is
      /// set, when the thread is interrupted or when a read fails.
      /// </summary>
      private class DICOMObjectReader
      {
         private readonly DICOMMultiplexedNetworkConnection multiplexConnection;
         private Thread dicomObjectReaderThread;
         /// <summary>
         /// Set by Interrupt or by the reader itself after an unexpected IOException. The loop
         /// checks it before each new request.
         /// </summary>
         private bool isInterrupted;

         /// <summary>
         /// Construct the networking related data object structure reader thread / thread manager.
         /// </summary>
         /// <param name="networkConnection">Multiplexed connection whose network connection is read and whose queues are filled.</param>
         public DICOMObjectReader(DICOMMultiplexedNetworkConnection networkConnection)
         {
            this.multiplexConnection = networkConnection;
            // The thread is created here but started only by Start, which Associate calls once
            // both queues exist.
            dicomObjectReaderThread = ThreadUtil.CreateThread(new ThreadStart(Run));
            dicomObjectReaderThread.Name = "DICOMMultiplexedConnection.DICOMObjectReader";
         }

         public void Start()
         {
            dicomObjectReaderThread.Start();
         }

         /// <summary>
         /// Stops reading and ends reader thread.
         /// </summary>
         public virtual void Interrupt()
         {
            // Thread.Interrupt raises ThreadInterruptedException at the thread's next blocking
            // wait, sleep or join. That exception is not an IOException, so it escapes to the
            // outer catch and ends Run.
            dicomObjectReaderThread.Interrupt();
            isInterrupted = true;
         }

         /// <summary>Reads one data object structure from the network connection.
         /// Call to this method is blocking, waits until the full data object structure has
         /// been read.
         /// </summary>
         private IDataObject ReadObject()
         {
            // Each object is new and initialised with the connection's current dictionary, which
            // may still be null.
            IDataObject readObject = DataItemsFactoryUtil.CreateIDataObject(DataItemsFactoryUtil.DicomContext);
            ((IPkgDataObject) readObject).Init(null, multiplexConnection.dictionary);
            multiplexConnection.connection.ReadDataObject((IDataObjectModify) readObject);
            return readObject;
         }

         /// <summary>
         /// Reads requests until interrupted and queues them.
         /// </summary>
         public virtual void Run()
         {
            try
            {
               if (LogEvent.unknown.isOn)
                  Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: start DICOMObjectReader thread");
               while (!isInterrupted)
               {
                  try
                  {
                     IDataObject commandObject = ReadObject();
                     short requestType = DICOMMultiplexedNetworkConnection.GetRequestType(commandObject);
                     if (LogEvent.unknown.isOn)
                        Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: DICOMObjectReader received request" + multiplexConnection.ToHexString(requestType));
                     // A command without a command field stops and clears both queues.
                     if (requestType == UNKNOWN_REQUEST)
                     {
                        Log.LogWarning(LogEvent.unknown, "DICOMMultiplexedConnection Error, unknown request type, reader stops");
                        multiplexConnection.StopReadingRequests();
                     }
                     else
                     {
                        // received a new command
                        DICOMReadRequest request = new DICOMReadRequest(requestType);
                        // The command object goes into the request first, and further objects are
                        // read one by one until the request reports that it is complete.
                        request.AddNextObject(commandObject);
                        while (!request.IsReceived)
                        {
                           IDataObject inputObject = ReadObject();
                           request.AddNextObject(inputObject);
                        }
                        if (requestType == EVENT_REPORT_RQ)
                        {
                           multiplexConnection.eventQueue.Push(request);
                        }
                        else
                        {
                           multiplexConnection.commandQueue.Push(request);
                        }
                     }
                  }
                  catch (IOException e)
                  {
                     // During a requested stop an IOException is expected and is not logged as a
                     // warning. Otherwise the anonymised message is logged and the flag is set so
                     // the loop ends.
                     if (!isInterrupted)
                     {
                        Log.LogWarning(LogEvent.unknown, "IOException occured while reading. Message :" + PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
                        isInterrupted = true;
                     }
                     if (LogEvent.unknown.isOn)
                        Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: DICOMObjectReader thread stops");
                  }
               }
            }
            catch (Exception e)
            {
               // Any other exception, including the ThreadInterruptedException caused by
               // Interrupt, ends the loop here.
               if (LogEvent.unknown.isOn)
                  Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: DICOMObjectReader interrupted, Caught exception: " + e.GetType().FullName,e);
            }
            finally
            {
               if (LogEvent.unknown.isOn)
                  Log.LogInfo(LogEvent.unknown, "DICOMMultiplexedConnection: DICOMObjectReader stops");
               lock (multiplexConnection)
               {
                  // Cleanup happens only if no newer reader has taken over. For example, if
                  // Release cleared the field and a new Associate then installed reader B, the old
                  // reader sees B and leaves B's queues alone.
                  if (multiplexConnection.reader == null || multiplexConnection.reader == this)
                  {
                     multiplexConnection.StopReadingRequests();
                     multiplexConnection.reader = null;
                  }
               }
            }
         }
      }
      
      /// <summary>
      /// This and the following settings only forward to the inner connection, and their values are
      /// kept there.
      /// </summary>
      public virtual int BulkDataChunkSize
      {
         get
         {
            return connection.BulkDataChunkSize;
         }
         set
         {
            connection.BulkDataChunkSize = value;
         }
      }

      public virtual bool DecodeValuesOnTheFly
      {
         get
         {
            return connection.DecodeValuesOnTheFly;
         }
         set
         {
            connection.DecodeValuesOnTheFly = value;
         }
      }

      public virtual bool LazyBulkData
      {
         get
         {
            return connection.LazyBulkData;
         }
         set
         {
            connection.LazyBulkData = value;
         }
      }

      public virtual bool PreferRandomOverStream
      {
         get
         {
            return connection.PreferRandomOverStream;
         }
         set
         {
            connection.PreferRandomOverStream = value;
         }
      }

      public virtual bool AddCmdGroupLengthAttributes
      {
         get
         {
            return connection.AddCmdGroupLengthAttributes;
         }
         set
         {
            connection.AddCmdGroupLengthAttributes = value;
         }
      }
   
      public virtual bool AddMetaGroupLengthAttributes
      {
         get
         {
            return connection.AddMetaGroupLengthAttributes;
         }
         set
         {
            connection.AddMetaGroupLengthAttributes = value;
         }
      }
   
       public virtual bool AddDataGroupLengthAttributes
      {
         get
         {
            return connection.AddDataGroupLengthAttributes;
         }
         set
         {
            connection.AddDataGroupLengthAttributes = value;
         }
      }
      
      /// <summary>
      /// Forwards to the inner connection and does not create the queues or the reader, which only
      /// Associate does.
      /// </summary>
      public virtual void Init()
      {
         connection.Init();
      }
      
      /// <seealso cref="IConfigBulkDataFactory.BulkDataFactory"/>
      public virtual IBulkDataFactory BulkDataFactory
      {
         set
         {
            connection.BulkDataFactory = value;
         }
         get
         {
            return connection.BulkDataFactory;
         }
      }
      #region ISessionID

      /// <seealso cref="ISessionID.SessionID"/>
      public virtual string SessionID
      {
         get
         {
            return sessionStoreID;
         }
         set
         {
            sessionStoreID = value;
         }
      }
      #endregion //ISessionID
      #region IThrottleControl Members

      /// <summary>
      /// Throttling is applied to the inner connection through a cast, so the inner connection must
      /// implement IThrottleConnection.
      /// </summary>
      public virtual void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
      {
         ((IThrottleConnection)this.connection).Throttle(theThrottleType, theThrottleRateInKbps);
      }

      public virtual void Unthrottle()
      {
         ((IThrottleConnection)this.connection).Unthrottle();
      }
      #endregion

      #region ObjectAccessUtil Members

      /// <summary>
      /// The unsigned field is cast to short, so values above 0x7FFF turn negative; for example,
      /// 0x8001 becomes -32767. A field of 0xFFFF also becomes -1 and is treated as unknown.
      /// </summary>
      public static short GetRequestType(IDataObject commandObject)
      {
         bool found = false;
         ushort cmd = DAIUtil.GetUInt16Value(commandObject, DICOM_COMMAND_FIELD, ref found);
         if (found)
         {
            return (short)cmd;
         }
         else
         {
            Log.LogNonRecoverableError(LogEvent.unknown, "Received DICOM response holds no DICOM_COMMAND_FIELD.");
            return UNKNOWN_REQUEST;
         }
      }
		
      #endregion
   }
}
