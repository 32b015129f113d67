/*
 * Routes an incoming DICOM N-ACTION request to a plug-in chosen by configuration and records the
 * resulting DICOM status on the daemon command. The constructor reads the configured plug-in
 * vector into a table keyed by SOP class UID, optionally joined with a session type. Perform
 * builds the same kind of key from the request and creates the plug-in from its class ID. It then
 * hands the plug-in the command attributes merged with any pulled request dataset, and stores the
 * status the plug-in returns. A missing UID, a missing mapping and a failed instantiation each set
 * an error status through SetAndLogError instead of throwing.
 */
using System;
using System.Collections;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	public class SCPNActionDelegate
	{
		/// <summary>
		/// Attribute tags read from the command and configuration objects; the two ushort values
		/// are the DICOM statuses written to the command response on failure.
		/// </summary>
		private const uint REQUESTED_SOP_CLASS_UID_TAG = 0x00000003;
		private const uint COMMAND_STATUS_TAG = 0x00000900;
		private const uint SERVICE_SESSION_TYPE_TAG = 0x00411211;
		private const uint PLUGIN_VECTOR_TAG = 0x300110D2;
		private const uint PLUGIN_SESSION_TYPE_TAG = 0x300110D3;
		private const uint PLUGIN_SOPCLASS_UID_TAG = 0x300110D4;
		private const uint PLUGIN_CLASSID_TAG = 0x300110D5;
		private const ushort PROCESSING_FAILURE = 0x0110;
		private const ushort UNRECOGNIZED_OPERATION = 0x0211;

		private IDaemonCmd extendedCmd;

        private IDataRepositoryConnection sourceConnection;

		/// <summary>
		/// Joins SOP class UID and session type into one lookup key; the setter and
		/// GetConfiguredPlugIn both use it, so keys only match when built the same way.
		/// </summary>
		private string sopClassServiceSessionSeparator = ":";
		/// <summary>
		/// Maps a key such as "A" or "A:B" (SOP class A, session type B) to a plug-in class ID
		/// string; filled once from configuration, and the first entry for a key wins.
		/// </summary>
		private Hashtable scpPlugInClassIDsHashtable = new Hashtable();

        /// <summary>
        /// Stores the command and connection, then fills the plug-in table from the configuration
        /// object; that object must be non-null because the setter calls HasAttribute on it.
        /// </summary>
        public SCPNActionDelegate(IDaemonCmd newExtendedCmd, IDataRepositoryConnection newSourceConnection, IDataObject newDataObjectIn)
		{
			this.extendedCmd = newExtendedCmd;
			this.sourceConnection = newSourceConnection;
			
			// The following sets several things in the SCPNActionDelegate object:
			// scpPlugInClassIDs vector 
            this.SCPPlugIns = newDataObjectIn;
		}

		public virtual void Perform()
        {
			IDataObject requestCommandObject = this.extendedCmd.RequestCommand;
            //This call is being made to simply make sure that the representation of SOPClassId in the
            //dataObject is in string format
            //otherwise the plugIn may receive it as an unsigned integer depending on the order in which
            //it 'probes' the dataObject
			string sopClass = DAIUtil.GetStringValue(requestCommandObject, REQUESTED_SOP_CLASS_UID_TAG);
			if (sopClass != null)
			{
				string plugInClassId = GetConfiguredPlugIn(sopClass, requestCommandObject);
				// A null or empty class ID means no table entry matched the exact key; a request
				// key "A:B" does not fall back to an entry configured for "A" alone.
				if(plugInClassId != null && plugInClassId.Length != 0)
				{
					INActionDelegate scpPlugIn = InstantiatePlugIn(plugInClassId);
					if (scpPlugIn != null)
					{
						// create a copy of the Request Command Object
						IDataObject requestData = this.CreatePlugInInputDataObject(requestCommandObject, sourceConnection);
						// call the NActionSCPPlugIn for the SOP Class
						IDataObject resultData = scpPlugIn.HandleNAction(requestData, sourceConnection);

						// get response status from the PlugIn
						ushort actionReply = DAIUtil.GetUInt16Value(resultData, COMMAND_STATUS_TAG, UNRECOGNIZED_OPERATION);
						// The plug-in's status becomes the response, with UNRECOGNIZED_OPERATION
						// passed as the default for the read; the follow-up below runs only after
						// the response is set.
						this.extendedCmd.Response = actionReply;

						// invoke followup
						scpPlugIn.NActionFollowUp(requestData, sourceConnection);
                    }
					else //Plugin instantiatiation resulted in error
					{
						SetAndLogError("PlugIn instantiated as null", PROCESSING_FAILURE);
					}
				}
				else //couldn't find a plugIn configured for the SOPClassUID or SOPClassUID SessionType combination
				{
					SetAndLogError("No PlugIn configured", UNRECOGNIZED_OPERATION);
				}
			}//DICOM_SOPClassUID is a mandatory attribute and needs to be present in the command object
			else
			{
				SetAndLogError("SOP Class UID not present in Request", UNRECOGNIZED_OPERATION);
			}
		}

		/// <summary>
		/// Lets the caller replace the command that Perform reads from and writes statuses to;
		/// there is no getter.
		/// </summary>
		public virtual IDaemonCmd ExtendedCommand
		{
			set
			{
				extendedCmd = value;
			}
		}

		private IDataObject SCPPlugIns
		{
			set {
				// Without the plug-in vector attribute the table stays empty, so every later
				// lookup ends with UNRECOGNIZED_OPERATION.
				if (value.HasAttribute(PLUGIN_VECTOR_TAG))
				{
					IDataObject[] plugInVector = DAIUtil.GetDataObjectArrayValue(value, PLUGIN_VECTOR_TAG);
					for(int configIndex = 0; configIndex < plugInVector.Length; configIndex++)
					{
						StringBuilder sopClassServiceSession = new StringBuilder();
						IDataObject plugInDataObject = plugInVector[configIndex];
						string sopClassId = DAIUtil.GetStringValue(plugInDataObject, PLUGIN_SOPCLASS_UID_TAG);
						// Entries without a SOP class UID are skipped entirely, since the UID
						// starts every key.
						if(sopClassId != null && sopClassId.Length  != 0)
						{
							sopClassServiceSession.Append(sopClassId);
						}
						else
						{
							Log.LogUserRecoverableError(LogEvent.nactionDelegate, "Ignoring empty SOP ClassUID specified in PlugIn configuration");
							continue;
						}

						// The session type is optional: UID A with session B gives key "A:B",
						// while UID A with no or an empty session gives "A".
						if(plugInDataObject.HasAttribute(PLUGIN_SESSION_TYPE_TAG))
						{
							string sessionType = DAIUtil.GetStringValue(plugInDataObject, PLUGIN_SESSION_TYPE_TAG);
							if(sessionType != null && sessionType.Length != 0)
							{
								sopClassServiceSession.Append(sopClassServiceSessionSeparator);
								sopClassServiceSession.Append(sessionType);
							}
						}

						string plugInClassId = DAIUtil.GetStringValue(plugInDataObject, PLUGIN_CLASSID_TAG);
						if(plugInClassId != null && plugInClassId.Length != 0)
						{
							// Duplicate keys keep the first configured class ID; later ones are
							// only logged.
							if(!this.scpPlugInClassIDsHashtable.ContainsKey(sopClassServiceSession.ToString())) 
							{
								this.scpPlugInClassIDsHashtable[sopClassServiceSession.ToString()] = plugInClassId;
							}
							else
							{
								Log.LogUserRecoverableError(LogEvent.nactionDelegate, "Multiple PlugIns configured for SOPClassId:ServiceSessionType combination: " + sopClassServiceSession);
							}
						}
						else
						{
							Log.LogUserRecoverableError(LogEvent.nactionDelegate,"Ignoring Empty PlugIn ClassUID specified for SOPClassId:ServiceSessionType combination: " + sopClassServiceSession);
						}
					}
				}
			}
		}

		/// <summary>
		/// All errors share one log prefix; the given status becomes the command response.
		/// </summary>
		private void SetAndLogError(string errorStr, ushort dicomError)
		{
			this.extendedCmd.Response = dicomError;
			Log.LogUserRecoverableError(LogEvent.nactionDelegate, "Unrecognized operation. The request can not be processed. " + errorStr);
		}

		private string GetConfiguredPlugIn(string classUid, IDataObject requestCommandObject )
		{
			// Builds the key exactly as the setter does: the request SOP class UID, plus separator
			// and service session type only when the request carries a non-empty one.
			StringBuilder plugInSearchStr = new StringBuilder(classUid);
			//Retrieve the ServiceSession from the nActionRequest command object and if not empty append it
            //to the querykey
			string serviceSession = DAIUtil.GetStringValue(requestCommandObject, 
                                           SERVICE_SESSION_TYPE_TAG);
			if(serviceSession != null && serviceSession.Length != 0)
			{
				plugInSearchStr.Append(sopClassServiceSessionSeparator);
				plugInSearchStr.Append(serviceSession);
			}
			// Hashtable yields null for a missing key and the as-cast yields null for a non-string
			// value, so the caller sees null for no match.
			string plugInClassId = this.scpPlugInClassIDsHashtable[plugInSearchStr.ToString()] as string;
			return plugInClassId;
        }
		private INActionDelegate InstantiatePlugIn(string scpPlugInClassId)
		{
			INActionDelegate plugInTemp = null;
            try
			{
				// A factory exception and a created object that is not an INActionDelegate both
				// end up as null, which Perform reports as PROCESSING_FAILURE.
				object obj = Factory.CreateInstance(scpPlugInClassId);
                plugInTemp = obj as INActionDelegate;
			}
			catch (Exception) 
			{
				plugInTemp = null;
			}
			return plugInTemp;
		}

		private IDataObject CreatePlugInInputDataObject(IDataObject requestCommandObject, IDataRepositoryConnection connection)
		{
			// Command attributes are copied into a new object built with no data dictionary;
			// request dataset attributes are then merged into it tag by tag.
			IDataObject newDataObjectIn = DataItemsFactoryUtil.CopyDataObjectViaReadAccess(requestCommandObject, (IDataDictionary)null, "DICOM");
			IDataObject reqDataset = null;
			if (DICOMNServiceUtil.CommandHasDataSet(requestCommandObject))
			{
				// The dataset is pulled only when the command declares one, and the connection
				// must then implement IRequestDataRepositoryConnection for the cast to succeed.
				reqDataset = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestData();
			}
		    if (reqDataset != null) 
			{
				uint[] tags = reqDataset.AttributeTags;
			    for (int i = 0; i < tags.Length; i++) 
				{
					DataItemsFactoryUtil.CopyAttribute(reqDataset as IDataObjectReadAccess, newDataObjectIn as IDataObjectWriteAccess, tags[i]);
				}
			}
            else 
			{
			    // A command without a dataset is not an error; the plug-in then receives the
			    // command attributes alone.
			    Log.LogInfo(LogEvent.nactionDelegate, "The Request DataObject is null for Command");
			}
			return newDataObjectIn;
		}
    }
}
