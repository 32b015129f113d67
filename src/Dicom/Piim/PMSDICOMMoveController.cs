using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>This class encapsulates the functionality to retrieve a object
    /// from a network copy service  class user (SCU).
    /// </summary>
	public class PMSDICOMMoveController : IDICOMPMSController, IDICOMMove, ICancelDICOMMove, IConfiguration
	{
		/// <summary>Init the object, pass initialization data to the object.
		/// </summary>
		/// <param name="dorlelioLevel">The Dorlelio level repository.</param>
		/// <param name="dorlelioConnection">The Dorlelio level connection.</param>
		/// <param name="dataDictionary">The native level data dictionary.</param>
		/// <param name="nativeLevel">The native level repository.</param>
		/// <param name="nativeConnection">The native level connection.</param>
		/// <param name="config">The Configuration object </param>
		virtual public void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config)
		{
			// Only the configuration and the native connection are kept. The DORLELIO-level repository,
			// its connection and the dictionary are ignored, so every move goes through the native
			// connection.
			configurationData = config;
			repositoryConnection = nativeConnection;
		} 

		/// <summary> Removes the prefix from movable ROID
		/// </summary>
		/// <param name="movableROID">movable ROID</param>
		/// <returns>Possibly modified movable ROID</returns>
		private static string GetNativeMovableROID(string movableROID)
		{
			// A null ROID is passed through unchanged, and so is a ROID with no '+'.
			string nativeMovableROID = movableROID;

			if (movableROID != null)
			{
				// Only the first '+' counts. Everything after it is kept, so "a+b+c" becomes
				// "b+c", and a trailing '+' gives an empty string.
				int startIndexOfROIDValue= movableROID.IndexOf('+');
				if (startIndexOfROIDValue >=	0&&	startIndexOfROIDValue < movableROID.Length)
				{
					nativeMovableROID = movableROID.Substring(startIndexOfROIDValue+1);
				}
			}
			return nativeMovableROID;
		}

		/// <summary>Move the specified movable ROID to the specified destination.
		/// </summary>
		/// <param name="movableROID">The movable ROID.</param>
		/// <param name="destinationAETitle">The destination application entity title to move object to.</param>
		/// <returns>True when Move operation complete with success, otherwise false.</returns>
		virtual public bool Move(string movableROID, IString destinationAETitle)
		{ 
			// The prefix must be stripped before the call, because the native connection expects
			// the bare ROID.
			string nativeMovableROID = GetNativeMovableROID(movableROID);
			// This cast throws InvalidCastException if the connection given to Init does not
			// implement IDICOMMove.
			return ((IDICOMMove) repositoryConnection).Move(nativeMovableROID, destinationAETitle);	
		}

		/// <summary>
		/// This is the batch form of Move. A null array throws here, while null entries are passed
		/// on unchanged.
		/// </summary>
		virtual public IList MoveObjects(string[]movableROIDs,IString destinationAETitle)
		{			
			int count = movableROIDs.Length;
			string[] nativeMovableROIDs = new string[count];
			for (int index = 0; index < count; index++)
			{
				// The order is preserved, so the entries of the returned list line up with the
				// input array.
				nativeMovableROIDs[index] = GetNativeMovableROID(movableROIDs[index]);
			}
			return ((IDICOMMove) repositoryConnection).MoveObjects(nativeMovableROIDs, destinationAETitle);
		}
		/// <summary>Abort the current DICOM MOVE.
		/// </summary>
		virtual public void CancelMove()
		{		
			((ICancelDICOMMove) repositoryConnection).CancelMove();
		}

		/// <summary>  Cancel the DICOM MOVE.
		/// </summary>
		virtual public void AbortMove()
		{		
			((ICancelDICOMMove) repositoryConnection).AbortMove();
		}

		#region IConfiguration Members

		/// <summary>Get or set the Configuration data object for this object.
		/// </summary>
		/// <value>Configuration data object for this object.</value>
		virtual public IDataObject ConfigurationData
		{
			get
			{
				return configurationData;
			}
			set
			{
				configurationData = value;
			}
		}

		#endregion
		/// <summary>The private repository connection.</summary>
		private IDataRepositoryConnection repositoryConnection;
		private IDataObject configurationData;
	} 
}
