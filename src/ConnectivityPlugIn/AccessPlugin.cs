using System;
using System.IO;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn 
{
	/// <summary>
	/// This class provides the services to access the stored DICOM image file.
	/// </summary>
	public class AccessPlugin : IDICOMFileAccess, IContextData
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
		/// Get the DICOM image data (file path) to create stream object for reading DICOM files at the server.
		/// </summary>
		/// <param name="filePath">File path of DICOM image</param>
		/// <returns>Stream object</returns>
		public Stream GetReadableStream(string filePath)
		{
			// Stays null on any failure, because the catch only logs. Callers must handle a null
			// result rather than an exception.
			Stream dicomStream = null;
			try
			{
				Log.LogDebug(LogEvent.accessPlugin, "Request to read file " + filePath + " arrived");
				string homeDir = GetDICOMHomeDir();
				// A relative path is appended to the home directory. GetDICOMHomeDir guarantees a
				// trailing separator, so "a.dcm" becomes "<home>\a.dcm".
				if (Path.IsPathRooted(filePath) == false)
				{
					filePath = homeDir + filePath;
				}
				// Rooted paths skip the join above, so this check applies to them and to relative
				// paths containing "..".
				if (!IsInsideDirectory(filePath, homeDir))
				{
					throw new UnauthorizedAccessException("File is outside the DICOM home directory");
				}
				dicomStream = File.OpenRead(filePath);
				Log.LogDebug(LogEvent.accessPlugin, "File " + filePath + "read completed");
				// Length is read from the stream just opened, so this line's cost and failure
				// modes are those of the stream, and any failure falls into the catch.
				Log.LogDebug(LogEvent.accessPlugin, " FileName : " + filePath + " FileSize: " + dicomStream.Length + " bytes");
			}
			catch(Exception ex)
			{
				Log.LogFailed(LogEvent.accessPlugin, "Error while creating readable stream", ex);
			}
			return dicomStream;
		}

		/// <summary>
		/// Checks whether the given path resolves to a location below the given directory.
		/// </summary>
		private static bool IsInsideDirectory(string path, string directory)
		{
			// Both sides go through GetFullPath, so "..", "." and separator variants are resolved
			// before comparing.
			string basePath = Path.GetFullPath(directory);
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				// The trailing separator stops a sibling with the same prefix from matching.
				// Without it, "c:\Dicom2\x" would start with "c:\Dicom".
				basePath = basePath + Path.DirectorySeparatorChar;
			}
			// The comparison is ordinal and case-insensitive, so "C:\DICOM\x" matches the base
			// "c:\dicom\".
			return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// This method gets the value of default home directory for DICOM files stored in the server from DataObject file
		/// </summary>
		/// <returns>string representing the path of the DICOM files home directory</returns>
		private string GetDICOMHomeDir()
		{
			string homePath = null;

			if (contextData != null)
			{
				// Any configured value, not only a null one, replaces the default. An empty string
				// is kept as returned.
				homePath = DAIUtil.GetStringValue (contextData, 805376036u);
			}

			if (homePath == null)
			{
				Log.LogWarning(LogEvent.accessPlugin, @"Home Dir not configured , fallback :c:\DicomMedia\target_on_server\");
				homePath = defaultPath;
			}

			// Callers concatenate relative names directly onto this value, so it must end with a
			// separator.
			if (!homePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				homePath = homePath + Path.DirectorySeparatorChar;
			}
			return homePath;
		}
	}
}
