#region Namespaces
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
#endregion
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// A ExtendedCmd is a handy construct that allows an asynchronous connection
	/// component to request some commands without coding the mechanics of
	/// thread management and event handling.  Simply create an instance of
	/// a ExtendedCmd object, complete with an proper command data object of
	/// the proper type.  After making sure the event handler is hooked up, set
	/// the Response to raise the completion event.
	/// </summary>
	public sealed class ExtendedCmd : IDaemonCmd, IRequestEvents
    {
		#region Private members

		/// <summary>
		/// The DAI command type.
		/// </summary>
		private IDataObject requestCommand;

		/// <summary>
		/// Zero until Response is set; the value handed to completion handlers.
		/// </summary>
		private ushort response;

		private RequestEventHandler requestEventHandler;
		#endregion

		#region Constructors
		/// <summary>
		/// Construct an empty initial canned worklist ExtendedCmd.
		/// </summary>
		public ExtendedCmd()
		{
			requestCommand = null;
			response = 0;
		}
		#endregion
		#region IDaemonCmd Members
		/// <summary>
		/// Get type of CMD
		/// </summary>
		public int CmdType
		{
			get
			{
				if (requestCommand != null)
				{
					// Command type read from the request's command data object; -1 below means no
					// command has been set yet.
					int commandType = DAIUtil.GetUInt16Value(requestCommand, 256u);
					return commandType;
				}
				else
				{
					return -1;
				}
			}
		}

		/// <summary>
		/// Write-only by design of this class: setting it is the signal that the command finished,
		/// so every set raises RequestCompleted, even with the same value.
		/// </summary>
		public ushort Response
		{
			set
			{
				response = value;
				FireRequestCompletedEvent();
			}
		}

		public IDataObject RequestCommand
		{
			get
			{
				return requestCommand;
			}
			set
			{
				requestCommand = value;
			}
		}

		#endregion
		#region IRequestEvents Members

		public event RequestEventHandler RequestCompleted
		{
			add
			{
				// Add and remove are not locked while firing is, so subscriptions should be made
				// before Response can be set.
				requestEventHandler += value;
			}
			remove
			{
				requestEventHandler -= value;
			}
		}

		private void FireRequestCompletedEvent()
		{
			// Locking on the instance serialises concurrent completions, and the handler runs
			// inside the lock, so a handler that blocks holds up other completions.
			lock (this)
			{
				if (requestEventHandler != null)
				{
					requestEventHandler(response);
				}
			}
		}

		#endregion
	}
}
