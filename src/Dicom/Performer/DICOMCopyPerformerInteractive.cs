using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.InformationModels.Performer;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.Repository.Performer;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	
	/// <summary>This class implements interactive DICOM copy performer which should continue with data additions,
	/// even when no currently selected data is available until SetInteractiveDone is called</summary>
	public class DICOMCopyPerformerInteractive : DICOMCopyPerformer, IInteractive, IScheduleData
	{
		
		private DataScheduler dataScheduler;//Manages the data passed in via SetData() API asynchronously to avoid blocking client UI thread.

		private bool initialized = false;

		/// <summary>Constructor</summary>
		public DICOMCopyPerformerInteractive ()
		{
			name = "DicomCopyPerformerInteractive";

			//Initiasize data scheduler
			dataScheduler = new DataScheduler("DataScheduler", this);
		}

		
		/// <summary> Perform initial tasks to configure performer for step-wise execution
		/// </summary>
		override protected void InitializeSteps ()
		{

			base.InitializeSteps();
			initialized = true;
			//Start the data scheduler
			dataScheduler.Start();
		}
		
		/// <summary>Executes one logical step of the Performer</summary>
		override protected void ExecuteStep()
		{
			lock (this)
			{
				try
				{
					// When all scheduled objects are processed but the scheduler still holds
					// submitted data, wait for ScheduleData to pulse so the next step has objects
					// to copy.
					if (dataScheduler != null && dataScheduler.HasData() && (dicomObjects == null || dicomObjectsIndex >= dicomObjects.Count))
					{
					
						try
						{
							// Wait releases the lock on this, which lets ScheduleData take it,
							// append objects and pulse.
							System.Threading.Monitor.Wait( this );
						}
						catch( System.Threading.ThreadInterruptedException )
						{
						}
					}
					base.ExecuteStep();
				}
				catch (Exception)
				{
					//Need to mark that interactive is done so that the performer will go to completion. This way the performer will go to completion
					//in case of an exception. If we do not do this the performer will NOT go to completion, in case the client doesn't schedule
					//any more data. This is because the isFinished() returns true only if interactive is done.
					interactiveDone = true;
					// Dropping the scheduler makes PerformerIsFinished and
					// HandlePerformerCompletion treat pending data as gone, and makes later
					// SetData calls fail.
					dataScheduler = null;
					throw;
				}
			}
			
			
		}

		protected override void MakeProgress()
		{
			
			// Progress only advances while below Completion, so Completion may grow later through
			// ScheduleData without Progress overshooting it.
			if (Progress <= Completion-1)
			{
 				SetProgress(Progress+1);
				FirePerformerProgressChangedEvent();
			}
			// Reaching Completion is not enough to finish; HandlePerformerCompletion also requires
			// interactive input to be done.
			if (Progress == Completion)
			{
				// We are done with our work, let's see how we terminate
				HandlePerformerCompletion();
			}
		
			if (LogEvent.performer.isOn)
			{
				LogSet("makeProgress()");
			}
		}
		
		protected override bool PerformerIsFinished(int currentProgress, int currentCompletion)
		{
		// Caught up with all known objects does not mean finished: pending scheduler data or a
		// client that has not called SetInteractiveDone keeps the performer going.
		if (currentProgress >= currentCompletion)
			{
				if (dataScheduler != null && dataScheduler.HasData() == true)
				return false;
				else
				{
					return interactiveDone;
				}
			}
			else
				return false;	
		}

		/// <summary>Called when the performer has decided its execution is complete.
		///		Completion is only handled once interactive input is done and no scheduled data remains.</summary>
		override protected void HandlePerformerCompletion()
		{
			if (interactiveDone)
			{
				// A null scheduler counts as having no pending data, so completion still happens
				// after a scheduler failure.
				if (dataScheduler == null || ((dataScheduler != null) && (dataScheduler.HasData() == false)))
				{
					base.HandlePerformerCompletion();
				}
			}
		}


		//Interactive client can schedule data freely.
		public void SetData(IDataObject controlData, IDataObject valueDataObject)
		{
			lock (this)
			{
				if (LogEvent.dicomCopy.isOn)
				{
					Log.LogInfo(LogEvent.dicomCopy, "Entering setData");
				}

				// Data cannot be added to a performer that has already reached a terminal status.
				if (Status == PerformerStatus.completed || Status == PerformerStatus.failed)
				{
					string errMsg = "Invalid SetData() call : Performer status is '" + DORLELIOPerformerConstants.performerStatusStrings[(int)Status] + "'";
					Log.LogNonRecoverableError(LogEvent.dicomCopy, errMsg);
					throw new FailException(errMsg);
				}

				if (InteractiveDone == true)
				{
					throw new FailException("Setting additional files not possible once SetInteractiveDone() is called");
				}

				// Throws if controlData is null; only the two add-control types are accepted.
				string controlDataType = controlData.Type;
				if (!(controlDataType.Equals("AddFilesControl") ||
					  controlDataType.Equals("AddROIDsControl")))
				{
					string errMsg = "Control data object type " + controlDataType + " is not supported, should be either AddROIDsControl or AddFilesControl";
					Log.LogNonRecoverableError(LogEvent.dicomCopy, errMsg);
					throw new FailException(errMsg);
				}

				//An exception may occur on dataSchedule thread while we are about to schedule on client thread
				//in such a case abort the call by throwing FailException  
				if (dataScheduler != null)
				{
					// Submission is handed to the scheduler so the client thread is not blocked
					// while objects are populated.
					dataScheduler.SubmitData(valueDataObject);
				}
				else
				{
					throw new FailException("Exception has occured on DataScheduler thread while scheduling data on performer");
				}

				if (LogEvent.dicomCopy.isOn)
				{
					Log.LogInfo(LogEvent.dicomCopy, "Exiting setData");
				}

			}
		}

		public IDataObject GetData(IDataObject controlData)
		{
			lock (this)
			{
				string controlDataType = controlData.Type;
				IDataObject outputData = null;
				if (controlDataType.Equals("InteractiveDICOMCopyStatusControl"))
				{
					// Create a data row
					outputData = (IDataObject)Broker.GetBroker("DEFAULT").CreateInstance("IDataObject");

					// Call Init on it
					outputData.Init ("InteractiveDICOMCopyStatus");

					// Gives the new data object a dictionary when it has none, so the SetString
					// below has one to write into.
					if (outputData != null && 
						outputData is ISetDictionary && 
						outputData is IGetDataDictionary)
					{
						IDataDictionary dddict = ((IGetDataDictionary) outputData).Dictionary;
						if (dddict == null) 
						{
							((ISetDictionary) outputData).Dictionary = DAIDictionaryUtil.PIMMultiDictionary;
						}
					}

					//For the scanned Files or ROIDs, which everis the input to the performer, return this datarow as
					//the output response to the client. If we have already performed some scanning some of the files that we are asked
					//are already there in the list, but as we continue to work more data is scanned and appended to the list.
					if (dicomObjectsIndex > 0)//Looks confusing but safe
					{
						string[] outputList = new string[dicomObjectsIndex];
						for (int i = 0 ; i < dicomObjectsIndex ; ++i)
						{
							// dicomObjects holds file path strings in file-only mode and
							// IDicomObject instances otherwise, so the cast must match the mode.
							if (dicomCopyWithOnlyFiles)
							{
								outputList[i] = (string)dicomObjects[i];
							}
							else
							{
								outputList[i] = ((IDicomObject) dicomObjects[i]).Roid;
							}
						}
					
						((IDataObjectWriteAccess)outputData).SetString(805377093u, 16, -1, outputList);
					
					}
				}
				else
				{
					string errMsg = "Control data object " + controlDataType  + "received is not supported for GetData()";
					Log.LogNonRecoverableError(LogEvent.dicomCopy,errMsg);
					throw new FailException(errMsg);
				}

				return outputData;
			}

		}

		public void SetInteractiveDone()
		{
			lock (this)
			{
				if (LogEvent.dicomCopy.isOn)
				{
					Log.LogInfo(LogEvent.dicomCopy, "Entering Interactive Done");
				}
			
				// Set before the completion check below so HandlePerformerCompletion sees it.
				interactiveDone = true;
			
				//Inform the data scheduler that no more data will be scheduled anymore !
				if (dataScheduler != null)
				{
					dataScheduler.SetInteractiveDone();
				}

				// Wakes a performer paused waiting for input so it can re-check whether it is
				// finished.
				if (IsWaitingForInput)
				{
					ResumeFromWaitingForInput();
				}

				// If all work is already done no further step would trigger completion, so it is
				// handled here.
				if (Progress == Completion)
				{
					HandlePerformerCompletion();
				}

			
				if (LogEvent.dicomCopy.isOn)
				{
					Log.LogInfo(LogEvent.performer, "Exiting Interactive Done");
				}
			}
		}

		/// <summary>Getter API that lets clients query whether SetInteractiveDone() has been called. This is useful to determine 
		/// should more data be scheduled, by calling SetData()</summary>
		public virtual bool InteractiveDone
		{
			get
			{
				return interactiveDone;
			}
		}


		public override void DisabledMode ()
		{
			lock (this)
			{
				base.DisabledMode ();

				// A change of mode must wake a performer waiting for input, otherwise it stays
				// paused.
				if (IsWaitingForInput)
				{
					ResumeFromWaitingForInput();
				}
			}
		}

		public override void EnabledMode ()
		{
			lock (this)
			{
				base.EnabledMode ();

				if (IsWaitingForInput)
				{
					ResumeFromWaitingForInput();
				}
			}
		}


		public override PerformerRunMode RunMode 
		{
			set
			{
				lock (this)
				{
					base.RunMode = value;

					if (IsWaitingForInput)
					{
						ResumeFromWaitingForInput();
					}
				}
			}
		}


		/// <summary>
		/// This method is called to schedule new data on the performer 
		/// </summary>
		/// <param name="dataObject"></param>
		public void ScheduleData(IDataObject dataObject)
		{

			if (LogEvent.performer.isOn)
			{
				Log.LogInfo(LogEvent.performer, "Entering scheduleData");
			}

			// Called from the scheduler thread; failures are recorded on the performer instead of
			// being thrown back to that thread.
			try
			{
				IList newFiles;
				lock (this)
				{
					newFiles = PopulateDicomObjects(dataObject);
				
					if (newFiles != null)
					{
						// Completion grows by the number of new objects, e.g. 10 done of 10 plus 5
						// new gives Completion 15 and more steps to run.
						SetCompletion(Completion + newFiles.Count);
					
						if (dicomObjects == null)//Should the 'dicomObjects' still hold some old files already copied over and the client just calls SetInteractiveDone() before this SetData call. In this case this list will be non-null, so dicomObjects set below will have both old and new files.
						{
							dicomObjects = new ArrayList();
						}
						for(int i = 0; i < newFiles.Count; i++)
						{
							dicomObjects.Add(newFiles[i]);
						}
					}
					AuditBeginStoringInstances(newFiles);
					// Wakes ExecuteStep if it is waiting for data in Monitor.Wait.
					System.Threading.Monitor.Pulse(this);
				}

				//scheduling done we want to decouple the lock 

				if (LogEvent.performer.isOn)
				{
					Log.LogInfo(LogEvent.performer, "Exiting scheduleData");
				}
			}
			catch (Exception e)
			{
				Log.LogNonRecoverableError(LogEvent.dicomCopy, "Could not add additional data: Additional data specified could not be found", e);
				FailExecution(8, 4103);
				// Ending interactive input and dropping the scheduler lets the failed performer
				// terminate and makes later SetData calls throw.
				interactiveDone = true;
				dataScheduler = null;
				lock (this)
				{
					// Wakes ExecuteStep if it is waiting for data in Monitor.Wait.
					System.Threading.Monitor.Pulse(this);
				}
			}
		}

		protected override IList PopulateDicomObjects(IDataObject inputParams)
		{
			string[] tempfiles = DAIUtil.GetStringArrayValue (inputParams, 805380123u);
			string[] tempROIDs = DAIUtil.GetDataROIDArrayValue (inputParams, 805380100u);

			if ((tempfiles == null || tempfiles.Length == 0) && (tempROIDs == null || tempROIDs.Length == 0)) 
			{
				// Before initialization an empty list is allowed: the job starts with no data,
				// prescan is skipped and data arrives later through SetData.
				if (!initialized)
				{
					Log.LogInfo(LogEvent.dicomCopy, "Interactive DICOMCopy has been started with no initial selected ROIDs or filelist. Therefore, prescan will be skipped");
					preScanFlag = false;
					return null;
				}

				Log.LogNonRecoverableError( LogEvent.dicomCopy, "inParameters not ok !! list of files/roids expected");
				FailExecution( 8, 4103 );
				return null;
			}

			return PopulateDicomObjects (tempfiles, tempROIDs);
		}

		protected override void ReleaseResources (int newStatus)
		{
			// Resources are kept for statuses 2 and 1 so the interactive performer can continue
			// with later data.
			if (newStatus != 2 &&
				newStatus != 1)
			{
				base.ReleaseResources (newStatus);
			}
		}
	}//End of class DICOMCopyPerformerInteractive
}
