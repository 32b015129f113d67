using System;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// This Class performs all the low level reception of DICOM N event messages from a remote DICOM provider.
	/// Note that DICOM N message exchanges are generally instigated by the SCP (the provider) and therefore
	/// any of these messages can arrive to the SCU at any time. This class provides that functionality.
	/// <p> 
	/// To use it, only the Connection and the Dictionary need to be provided. The class can then be started
	/// by calling the Start() method, wait for an incoming native DICOM N-Event message, and on
	/// reception notify the listeners of the DICOMNEventReceived event.
	/// </p>
	/// <p>
	/// The <code>DICOMNEventDaemon</code>created when an multiplexed socket is connected
	/// using the <code>DICOMCommandSCUListener</code> which itself is a 
	/// <code>IDataCommand</code>.
	/// </p>
	/// </summary>
	public class DICOMNEventDaemon : IDICOMNEvent, IDICOMNEventReceived, IDICOMController
	{
		private Thread socketEventThread;

		/// <summary>
		/// Written by Interrupt on the caller's thread and read by the Run loop on the daemon
		/// thread.
		/// </summary>
		private bool isInterrupted = false;

		private IDICOMConnection connection = null; 
		private IDataDictionary dictionary = null;

		private DICOMNServiceDataObject nEventReportRequest = null;
		private DICOMNServiceDataObject nEventReportData = null;
        
		private DICOMNEventHandler dicomNEventHandler = null;

		/// <summary>
		/// Becomes true only when Run leaves because of an IOException; an interrupt leaves it
		/// false.
		/// </summary>
		private bool ioError = false;
        
		/// <summary> Constructor</summary>
		public DICOMNEventDaemon()
		{
			// start the daemon operation in a thread
			socketEventThread = ThreadUtil.CreateThread(new ThreadStart(Run));
			// The thread is created, not started, in the constructor; Connection and Dictionary
			// must be set before Start, or the first read throws an IOException and Run ends.
			socketEventThread.Name = "DICOMNEventDaemonThread";
		}

		/// <inheritdoc cref="IDICOMNEvent"/>
		public void Start()
		{
			socketEventThread.Start();
		}
		

		/// <inheritdoc cref="IDICOMNEvent"/>
		public virtual void Interrupt()
		{
			// The flag is set before the connection is unblocked, so a pending read that returns
			// finds it set; failures during that call are swallowed so the thread interrupt still
			// happens.
			isInterrupted = true;
			try
			{
				((IDICOMMultiplexedNetworkConnection)connection).Interrupt();
			}
			catch (Exception)
			{
			}
			socketEventThread.Interrupt();
		}

	
		/// <inheritdoc cref="IDICOMNEvent"/>
		public virtual IDICOMConnection Connection
		{
			get
			{
				return connection;
			}
			set
			{
				// Receiving depends on the multiplexed read, so any other connection type is
				// refused at assignment instead of failing later in the thread.
				if(!(value is IDICOMMultiplexedNetworkConnection))
				{
					throw new ArgumentException("Given connection must implement IDICOMMultiplexedNetworkConnection");
				}
				connection = value;
			}
		}

		/// <inheritdoc cref="IDICOMNEvent"/>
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


		/// <inheritdoc cref="IDICOMNEventReceived"/>
		public virtual IDataObject NEventReportRequest 
		{
			get
			{
				return nEventReportRequest;
			}
		}

		/// <inheritdoc cref="IDICOMNEventReceived"/>
		public virtual IDataObject NEventReportData 
		{
			get
			{
				return nEventReportData;
			}
		}

		/// <summary>An event which is thrown to all listeners when an incoming DICOM N event
		/// arrives.</summary>
		public event DICOMNEventHandler DICOMNEventReceived
		{
			add
			{
				dicomNEventHandler += value;
			}
			remove
			{
				dicomNEventHandler -= value;
			}
		}

		/// <inheritdoc cref="IDICOMNEvent"/>
		public virtual bool IOError
		{
			get
			{
				return ioError;
			}
		}

		/// <summary>Wait for and process incoming N-events when they arrive.
		/// The loop ends when the daemon is interrupted or an I/O error occurs.
		/// </summary>
		public virtual void Run()
		{
			ioError = false;

			while(!isInterrupted)
			{
				try
				{
					// wait for the next N-event request PDV
					ReceiveNEventReportRequest();
					// Checked again after the blocking read, because an interrupt that arrives
					// while waiting must not trigger a response or a notification.
					if(!isInterrupted)
					{
						// A new report SCU is built for each event so every response uses the
						// current connection and dictionary.
						IDICOMNEventReportSCU report = new DICOMNEventReportSCU();
						((IDICOMController)report).Connection = connection;
						((IDICOMController)report).Dictionary = dictionary;
						
						// process the request
						report.Process(nEventReportRequest, 
							nEventReportData);

						// The event listeners are notified.
						FireNEventReceivedEvent();
					}
				}
				catch (System.IO.IOException)
				{					
					// The loop ends on the first I/O failure and does not reconnect; callers learn
					// of it through IOError.
					ioError = true;
					break;
				}
			}
		}

		// <summary>The event handling notifies the
		// <code>DICOMNEventReceived</code> listeners when an N-event message is received.
		// The notification of the listeners is done in turn.</summary>
		private void FireNEventReceivedEvent()
		{
			// Handlers run on the daemon thread while holding the lock on this object, so a slow
			// handler delays the next receive.
			lock (this)
			{
				// call all listeners in the same thread
				if (dicomNEventHandler != null)
				{
					dicomNEventHandler(this);
				}
			}
		}

		

		/// <summary>Reads an N-Event Report Request in the same way as the
		/// <code>DICOMNReceiveSCU</code> reads any N event request.
		/// </summary>
		private void ReceiveNEventReportRequest()
		{
			if(connection == null)
			{
				throw new System.IO.IOException("Connection not available");
			}

			// create empty objects
			nEventReportRequest = new DICOMNServiceDataObject();
			// Objects are replaced on every call, so handlers must read NEventReportRequest and
			// NEventReportData before the next event arrives.
			nEventReportRequest.Init(null, dictionary);

			nEventReportData = new DICOMNServiceDataObject();
			nEventReportData.Init(null, dictionary);

			// The N Event Report Request sets the DataSets but discards the PresentationContext, 
			// because DICOM have no provisions for specifying this
			// in the requests or responses.
			// The N protocol simply has to find a PresentationContext with the right AbstractSyntax on its own.
			IDICOMMultiplexedNetworkConnection multiplexReadConnection = (IDICOMMultiplexedNetworkConnection)connection;
			// command field of an N-EVENT-REPORT request
			multiplexReadConnection.ReadCommandDataPairWithType(0x0100,
				nEventReportRequest,
				nEventReportData);
		}
	}
}
