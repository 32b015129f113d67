namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
	using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
	using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
	using Zentevik.EvvaVex.Public.Exceptions;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// Class PullScheduler takes care of buffering pull requests.
	/// </summary>
	public class PullScheduler
	{
		/// <summary>
		/// Pull Status created
		/// </summary>
		private const int statusCreated = 0;

		/// <summary>
		/// Pull Status Executing
		/// </summary>
		private const int statusExecuting = 1;

		/// <summary>
		/// Pull Status Waiting
		/// </summary>
		private const int statusWaiting = 2;

		/// <summary>
		/// Pull Status Finished
		/// </summary>
		private const int statusFinished = 3;

		/// <summary>
		/// The thread object used for pull scheduling
		/// </summary>
		private Thread pullSchedulerThread;

		/// <summary>
		/// The object that schedules the data pushing
		/// </summary>
		private PushScheduler pushScheduler;

		/// <summary>
		/// Represents the source connection from where objects will be pulled
		/// </summary>
		private IDataSourceConnection sourceConnection;

		/// <summary>
		/// Specifies whether the job is interactive
		/// </summary>
		private bool interactive;

		/// <summary>
		/// In the case of interactive mode of operation
		/// specifies whether setInteractiveDone() has been called or not
		/// </summary>
		private bool interactiveDone;

		/// <summary>
		/// Specifies whether unknown objects (no request type asssociated with the objects) are skipped
		/// </summary>
		private bool skipUnknownObjects;

		/// <summary>
		/// Starting status of PullScheduler is set to created i.e. 0
		/// </summary>
		private int status;

		/// <summary>
		/// Indicates whether to cancel the transfer
		/// </summary>
		private bool cancelFlag;

		/// <summary>
		/// Indicates that RestartPull was called since the last pull began
		/// </summary>
		private bool restartPending;

		/// <summary>
		/// Default constructor for the class
		/// </summary>
		private PullScheduler()
		{
		}

		/// <summary>
		/// Initializes the pull scheduler thread so that pulling of data objects can proceed
		/// </summary>
		/// <param name="name"> The name of the thread </param>
		/// <param name="newPushScheduler"> The push scheduler to schedule pushes upon after ECS </param>
		/// <param name="newSourceConnection"> contains the Source </param>
		/// <param name="newInteractive"> True if interactive </param>
		/// <param name="skipUnknown"> True if we skip pull of unknown info objects </param>
		internal PullScheduler(string name, PushScheduler newPushScheduler, IDataSourceConnection newSourceConnection, bool newInteractive, bool skipUnknown)
		{
			this.pushScheduler = newPushScheduler;
			this.sourceConnection = newSourceConnection;
			this.interactive = newInteractive;
			this.skipUnknownObjects = skipUnknown;
			// The thread is created here but runs only when Start is called, so the owner can
			// finish wiring first.
			this.pullSchedulerThread = Zentevik.EvvaVex.Private.Base.Utilities.Threading.ThreadUtil.CreateThread(new ThreadStart(Run));
			this.pullSchedulerThread.Name = name;
		}

		/// <summary>
		/// Starts the pull scheduler Thread
		/// </summary>
		public void Start()
		{
			pullSchedulerThread.Start();
		}

		/// <summary>
		/// Restarts the pulling from the source, incase ECS has been completed (normal behavior) 
		/// and additional ROIDS need to be pushed
		/// </summary>
		public void RestartPull()
		{
			lock (this)
			{
				if (LogEvent.imageTransfer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "Attempting to Restart pull...");
				}
				this.restartPending = true;
				if (PullScheduler.statusWaiting == this.status)
				{
					Monitor.PulseAll(this);
					if (LogEvent.imageTransfer.isOn)
					{
						Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "Successfully Restarted pull...");
					}

				}
			}
		}

		/// <summary>
		/// Specifies to the pull process that ADDROIDS has been completed
		/// </summary>
		public void SetInteractiveDone()
		{
			lock (this)
			{
				this.interactiveDone = true;
				if (LogEvent.imageTransfer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "Interactive Mode is Done.");
				}
				if ((PullScheduler.statusWaiting == this.status)
					|| (PullScheduler.statusCreated == this.status))
				{
					// The created state is pulsed too, because Run may be blocked waiting for
					// interactive-done before it has ever pulled.
					Monitor.PulseAll(this);
				}
			}
		}

		/// <summary>
		/// Implementation of Thread.Run()
		/// Executes starting from ECS, if interactive, after setInteractiveDone() has been called
		/// </summary>
		public virtual void Run()
		{
			try
			{
				lock (this)
				{
					// Run waits only when waitUntilDone is configured and the job is interactive
					// but not yet done. Otherwise pulling starts at once and runs alongside
					// pushing.
					while (waitUntilDone && (this.interactive && !this.interactiveDone))
					{
						try
						{
							Monitor.Wait(this);
						}
						catch (System.Threading.ThreadInterruptedException)
						{
						}
					}
					this.status = statusExecuting;
				}
				this.RunLoop();
			}
			catch (System.ApplicationException error)
			{
				this.ScheduleProblem(error, "Error '" + error.GetType().FullName + "' is forwarded" + " in queue and this thread terminates.");
			}
			catch (System.Exception exception)
			{
				this.ScheduleProblem(exception, "RuntimeException '" + exception.GetType().FullName + "' is forwarded" + " in queue and this thread terminates.");
			}
			// The references are dropped after the thread ends, for both normal and failed exits.
			// Nothing may use them afterwards.
			this.pushScheduler = null;
			this.sourceConnection = null;
		}

		/// <summary>
		/// Handles the problem which occurs during scheduling of the data objects
		/// </summary>
		/// <param name="e"> The exception that occured </param>
		/// <param name="message"> Specific message about the problem if available </param>
		private void ScheduleProblem(System.Exception e, string message)
		{
			if (!this.cancelFlag)
			{
				Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.imageTransfer, message, e);
			}
			if (LogEvent.performer.IsOn)
			{
				Base.Utilities.Logging.Log.LogStackTrace(LogEvent.performer, e);
			}
			try
			{
				// Forwarding the problem into the push queue is best effort. If that fails too,
				// for example because pushScheduler is already gone, the failure is swallowed so
				// the thread can still end.
				this.pushScheduler.ScheduleRequestProblem(e);
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Loops until finished, checking the status and querying the source of
		/// objects to push accordingly
		/// </summary>
		private void RunLoop()
		{
			int requestType = 0;
			int transferControl = 0;
			IDataObject dataObject = null;

			while (this.status != statusFinished)
			{
				bool skipScheduled = true;
				VerificationException exceptionA = null;
				AbsorbedException exceptionB = null;
				lock (this)
				{
					this.restartPending = false;
				}
				try
				{
					try
					{
						dataObject = this.sourceConnection.PullObject(out requestType, out transferControl);
					}
					catch (VerificationException verifEx)
					{
						exceptionA = verifEx;
					}
					catch (AbsorbedException absorbedEx)
					{
						exceptionB = absorbedEx;
					}
					catch (FailException mcsEx)
					{
						// Error code 4098 is absorbed only when unknown objects are to be skipped.
						// It then becomes a SKIP marker like other absorbed errors, and any other
						// failure ends the thread.
						if (this.skipUnknownObjects && mcsEx.ErrorCode == 4098)
						{
							exceptionB = new AbsorbedException(mcsEx.Message, mcsEx);
						}
						else
						{
							throw;
						}
					}
				}
				finally
				{
					if ((exceptionA != null) || (exceptionB != null))
					{
						if (LogEvent.imageTransfer.isOn)
						{
							StringBuilder messageB = new StringBuilder();
							messageB.Append("Caught '");
							System.Exception e = null;
							if (exceptionA != null)
							{
								messageB.Append(exceptionA.Message);
								e = exceptionA;
							}
							else
							{
								messageB.Append(exceptionB.Message);
								e = exceptionB;
							}
							messageB.Append("', forwarding special SKIP object in");
							messageB.Append("queue.");
							Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, messageB.ToString(), e);
						}
						if (LogEvent.skipObject.isOn)
						{
							Base.Utilities.Logging.Log.LogInfo(LogEvent.skipObject, "Skipping invalid object");
						}
						this.pushScheduler.ScheduleRequestMarker("SKIP");
						skipScheduled = true;

					}
					else
					{
						// Here false means no exception was caught, so the pulled object or the
						// end-of-data condition still has to be handled below.
						skipScheduled = false;
					}
				}

				if (!skipScheduled)
				{
					// A null object with transferControl 2 schedules STOP, and any other null
					// schedules END. Either way an interactive pull then waits for more ROIDs or
					// for interactive-done.
					if ((dataObject == null) && (transferControl == 2))
					{
						if (LogEvent.imageTransfer.isOn)
						{
							Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "Pulled 'null' object and transferControl." + "STOP, forwarding special STOP object in queue.");
						}
						this.WaitOrFinish("STOP");
					}
					else if (dataObject == null)
					{
						if (LogEvent.imageTransfer.isOn)
						{
							Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "Pulled 'null' object, forwarding special END object in queue.");
						}
						this.WaitOrFinish("END");
					}
					else
					{
						try
						{
							this.pushScheduler.ScheduleRequest(dataObject, requestType, transferControl);
						}
						catch (System.Exception endScheduleException)
						{
							// generally maqs no longer accepting requests 
							lock (this)
							{
								// A failed ScheduleRequest ends the loop rather than the thread
								// throwing, so Run still clears its references normally.
								this.status = statusFinished;
							}
							// stop executing by setting status=finished
							dataObject = null;
							if (LogEvent.imageTransfer.isOn)
							{
								Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "End of pullScheduler: " + endScheduleException.GetType().FullName, endScheduleException);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Cancels the transfer
		/// </summary>
		public virtual void Cancel()
		{
			this.cancelFlag = true;
		}

		/// <summary>
		/// Schedules an appropriate stop marker for the system to return to waiting
		/// state or finish completely
		/// </summary>
		/// <param name="marker"> The marker that has to be scheduled </param>
		private void WaitOrFinish(string marker)
		{
			lock (this)
			{
				try
				{
					this.pushScheduler.ScheduleRequestMarker(marker);
					if (this.interactive && !this.interactiveDone)
					{
						// Waiting is the only state in which RestartPull wakes this thread. The
						// marker is queued before waiting so the push side sees the stop first.
						this.status = statusWaiting;

						try
						{
							if (!this.restartPending)
							{
								Monitor.Wait(this);
							}
						}
						catch (System.Threading.ThreadInterruptedException)
						{
						}
						this.restartPending = false;

						// Waking without interactive-done means new ROIDs were added, so pulling
						// resumes. Waking with it finishes the loop.
						if (!this.interactiveDone)
						{
							this.status = statusExecuting;
						}
						else
						{
							// no need to enter somestatus when interactiveDone is called, scheduleRequest
							// should prevent scheduling from storage, we should be able to finish successfully!!!
							this.status = statusFinished;
						}
					}
					else
					{
						this.status = statusFinished;
					}
				}
				catch (System.Exception e)
				{
					lock (this)
					{
						this.status = statusFinished;
					}
					if (LogEvent.imageTransfer.isOn)
					{
						Base.Utilities.Logging.Log.LogInfo(LogEvent.imageTransfer, "End of pullScheduler: " + e.GetType().FullName, e);
					}
				}
			}
		}
		/// <summary>
		/// Property waitUntilDone indicates if the pull has to wait for initiation or proceed concurrently
		/// with the push step
		/// </summary>
		public static readonly bool waitUntilDone = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean
			(Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetWall("PullScheduler"), "waitUntilDone", false);
	}
}
