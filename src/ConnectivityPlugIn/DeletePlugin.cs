using System;
using System.IO;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn 
{
	/// <summary>
	/// This class provides the services to delete the stored DICOM image file.
	/// </summary>
	public class DeletePlugin : IDICOMFileDelete, IContextData
	{
		/// <summary>
		/// Constant representing the default server path for DICOM media.
		/// </summary>
		private const string defaultPath = @"c:\DicomMedia\target_on_server\"; 

		private IDataObject contextData;
		public IDataObject ContextData
		{
			get
			{
				return contextData;
			}
			set
			{
				contextData = value;
			}
		}

		/// <summary>
		/// This method gets the value of the default path which located the DICOM file stored in the server from DataObject file .
		/// </summary>
		/// <returns>string representation of the path on the server where DICOM files are located</returns>
		private string GetHomeDirectory()
		{
			string homePath = null;
			if(contextData != null)
			{
				// Same key as in AccessPlugin's lookup. Both plug-ins must resolve the same home
				// directory.
				homePath = DAIUtil.GetStringValue(contextData, 805376036u);
			}
			if(homePath == null)
			{
				Log.LogWarning(LogEvent.deletePlugin, @"Default path not configured , fallback :c:\DicomMedia\target_on_server\");
				homePath = defaultPath;
			}
			// DeleteFile appends relative names directly to this value, so it must end with a
			// separator.
			if (!homePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				homePath = homePath + Path.DirectorySeparatorChar;
			}

			return homePath;
		}
		
		/// <summary>
		/// Checks whether the given path resolves to a location below the given directory.
		/// </summary>
		private static bool IsInsideDirectory(string path, string directory)
		{
			string basePath = Path.GetFullPath(directory);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath = basePath + Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Delete the DICOM file using File.Delete API.
		/// </summary>
		/// <param name="filePath">File path location to be deleted</param>
		/// <returns>Boolean value representing delete operation success as true or failure as false</returns>
		public bool DeleteFile(string filePath)
		{
			bool fileDeleted = false;

			try
			{
				Log.LogDebug(LogEvent.deletePlugin, "Request to delete file " + filePath + " arrived");
				string homeDir = GetHomeDirectory();
				// Rooted paths are used as given and rely only on the containment check below.
				if(Path.IsPathRooted(filePath) == false)
				{
					filePath = homeDir + filePath;
				}
				// This runs before any file-system change, so an outside path never reaches
				// File.Exists or File.Delete.
				if (!IsInsideDirectory(filePath, homeDir))
				{
					throw new UnauthorizedAccessException("File is outside the DICOM home directory");
				}

				if (File.Exists(filePath))
				{
					// A read-only file is left in place and logged. fileDeleted stays false, so
					// the caller sees a failure without an exception.
					if((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					{
						Log.LogFailed(LogEvent.deletePlugin,"File : " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath) + " cannot be written."); 
					}	
					else
					{
						// The directory is captured before the delete, because the file path is no
						// longer usable to look it up afterwards.
						string dirPath = Path.GetDirectoryName(filePath);

						File.Delete(filePath);

                        // The search is recursive, so a folder whose subfolders hold any file is
                        // kept. Directory.Delete without recursion throws if empty subfolders
                        // remain, and the catch then returns false even though the file is gone.
                        if (Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories).Length == 0)
                        {
                            Directory.Delete(dirPath);
                        }
						// This is set only after both the file and the optional folder removal
						// succeed.
						fileDeleted = true;
						Log.LogDebug(LogEvent.deletePlugin, "File " + filePath + " deleted");
					}
                    
				}
				else
				{
					// A missing file counts as failure, so repeating a delete returns false.
					Log.LogFailed(LogEvent.deletePlugin,"No such file : " + PatientAnonymization.AnonymizePatientInfoForDeployment (filePath)); 
				}
			}
			catch(Exception ex)
			{
				Log.LogFailed(LogEvent.deletePlugin, "Error while deleting the file",ex);
			}
			return fileDeleted;
		}
	}
}
