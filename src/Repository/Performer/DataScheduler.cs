using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	/// <summary>
	/// Helper class to supply a performer with additional input objects
	/// Interactive Performer
	/// </summary>
	internal class DataScheduler
	{
		private Thread dataSchedulerThread;
		private ArrayList additionalData;
		private Public.Interfaces.Job.IInteractive performer;
		/// <summary>
		/// Default constructor
		/// </summary>
		private DataScheduler()
		{
		}

		/// <summary>
		/// Initializes a new instance of the DataScheduler class.
		/// </summary>
		/// <param name="name"> name</param>
		/// <param name="thePerformer"> The performer</param>
		internal DataScheduler(string name, Public.Interfaces.Job.IInteractive thePerformer)
		{
			additionalData = new ArrayList();
			performer = thePerformer;
			dataSchedulerThread = ThreadUtil.CreateThread(new ThreadStart(Run));
			dataSchedulerThread.Name = name;
		}

		/// <summary>
		/// Start this dataScheduler
		/// </summary>
		public void Start()
		{
			dataSchedulerThread.Start();
		}

		/// <summary>
		/// Submit Data object to this sheduler
		/// </summary>
		/// <param name="dataObject"> The Data Object to schedule for processing</param>
		public virtual void SubmitData(IDataObject dataObject)
		{
			// SubmitData, NextData and the wait all lock this same instance, so Monitor.Pulse here
			// can only reach a Loop thread parked in Monitor.Wait on this object.
			lock (this)
			{
				additionalData.Add(dataObject);
			
				// The loop is woken for every submitted item so it is picked up on the next pass
				// of Loop.
				Monitor.Pulse(this);
			}
		}

		/// <summary>
		/// Sets the Interactive to Done
		/// </summary>
		public virtual void SetInteractiveDone()
		{
			lock(this)
			{
				// Wakes the loop so it can re-read InteractiveDone; Loop exits only once that flag
				// is set and the queue is empty.
				Monitor.Pulse(this);
			}
		}

		/// <summary>
		/// Return the next job for processing
		/// </summary>
		/// <value> the next data object, or null if there is none</value>
		private IDataObject NextData
		{
			get
			{
				IDataObject returnValue;
				lock(this)
				{
					returnValue = null;
					// additionalData becomes null after CleanUp, so a late read returns null
					// instead of throwing.
					if (additionalData != null && additionalData.Count > 0)
					{
						// The item is only peeked here; Loop removes it after ScheduleData
						// returns, so an item whose scheduling throws is never dequeued.
						returnValue = (IDataObject)additionalData[0];
					}
					return returnValue;
				}
			}			
		}
		/// <summary>
		/// Run method called after thread is initialized
		/// </summary>
		public virtual void Run()
		{
			try
			{
				Loop();
			}
			finally
			{
				CleanUp();
			}
		}

		/// <summary>
		/// Loop the data scheduler
		/// </summary>
		private void Loop()
		{
			// Keeps running while items remain even after the interactive part is done, so
			// submitted data is still scheduled before the thread ends.
			while (!performer.InteractiveDone || additionalData.Count != 0)
			{
				for (IDataObject input = NextData; input != null; input = NextData)
				{
					((IScheduleData)performer).ScheduleData(input);
					// Removes index 0, the same item NextData just returned; this relies on Add
					// only appending at the end.
					lock(this)
					{
						additionalData.RemoveAt(0);
					}
				}

				// With InteractiveDone set, no further pulse is expected, so waiting here could
				// block the thread for good.
				if (!performer.InteractiveDone)
				{
					try
					{
						lock(this)
						{
							if (!performer.InteractiveDone && additionalData.Count == 0)
							{
								Monitor.Wait(this);
							}
						}
					}
					catch (ThreadInterruptedException) {}
				}
			}
		}

		/// <summary>
		/// Cleans up the class.
		/// </summary>
		private void CleanUp()
		{
			// Runs in the finally of Run, so it happens even when Loop throws; later HasData calls
			// then return false.
			performer = null;
			additionalData = null;
		}

		/// <summary>
		/// determines if there is Work to be done
		/// </summary>
		/// <returns> true if there is Work to be done 
		///  false if additionalData is null or zero</returns>
		internal virtual bool HasData()
		{
			return additionalData != null && additionalData.Count > 0;
		}
	}
}
