using System;
using System.IO;
using System.Text;
using System.Collections;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// Lists repository files whose names match any of the given patterns, walking subdirectories
	/// breadth-first from ".". DICOMDIR entries are left out.
	/// </summary>
	public class NameFilter : Filter.INameFilter
	{
		private ArrayList directoryList;
		private ArrayList subDirectoryList;
		private ArrayList patternList;
		private IFileSystem fileSystem;

		public NameFilter(IDataRepositoryConnection newConnection, string[] patterns)
		{
			// The connection must also implement IFileSystem. Otherwise the constructor throws
			// FailException with ErrorCode 4.
			if ( newConnection is IFileSystem )
			{
				this.fileSystem = (IFileSystem)newConnection;
			}
			else
			{
				FailException failException;
				
				failException = new FailException("The Repository does not support IFileSystem Interface ");

				failException.ErrorCode = 4;

				throw failException;
			}
			
			
			
			this.directoryList = new ArrayList();
			this.subDirectoryList = new ArrayList();
			this.patternList = new ArrayList();

			this.FilePatterns = patterns;

			this.directoryList.Add(".");
		}

		public NameFilter(IDICOMConnection newConnection, string[] patterns)
		{

			if ( newConnection is IFileSystem )
			{
				this.fileSystem = (IFileSystem)newConnection;
			}
			else
			{
				FailException failException;
				
				failException = new FailException("The Repository does not support IFileSystem Interface ");

				failException.ErrorCode = 4;

				throw failException;
			}

            this.directoryList = new ArrayList();
			this.subDirectoryList = new ArrayList();
			this.patternList = new ArrayList();

			this.FilePatterns = patterns;

			this.directoryList.Add(".");
		}


		string[] FilePatterns
		{
			set
			{
				if ( LogEvent.nameMatching.isOn )
				{
					Log.LogInfo( LogEvent.nameMatching, "Number of file patterns to match :" + value.Length );
				}

				for ( int i=0; i < value.Length; i++ )
				{
					// Backslashes become slashes, so a pattern like "A\B*.DCM" matches only files
					// directly in folder A.
					string val = value[i].Replace("\\","/");
					this.patternList.Add( new Match(val) );
				}
			}
		}

		
		/// <summary>
		/// A path counts as a directory when Ls on it succeeds. Any IOException means it is a file.
		/// </summary>
		private bool IsDirectory(string pathName)
		{
			bool isDirectory = true;

			try
			{
                fileSystem.Ls(pathName);
			}
			catch(IOException)
			{
				isDirectory = false;
			}
			return isDirectory;
		}

		private bool IsMatch(string pathName, string name)
		{
			bool match = false;

			IEnumerator patternEnumerator = this.patternList.GetEnumerator();

			while ((match == false) && (patternEnumerator.MoveNext()))
			{
				Match currentPattern;
				// A pattern with a slash applies only under its folder prefix, and only its last
				// segment is matched against the name.
				int index = ((Match)patternEnumerator.Current).WildCardString.LastIndexOf("/");
				if ( index >= 0 )
				{
					String testPathName = ((Match)patternEnumerator.Current).WildCardString.Substring(0,index);
					if ( (pathName.StartsWith("./" + testPathName)) || (pathName.Equals(testPathName)) )
					{
						currentPattern = new Match(((Match)patternEnumerator.Current).WildCardString.Substring(index+1));
						match = currentPattern.Matches(name);
					}
				}
				else
				{
					currentPattern = (Match)patternEnumerator.Current;
					match = currentPattern.Matches(name);
				}
			}
			return match;
		}

		private string[] GetMatchedNames(string pathName, ArrayList fileNameVector)
		{
			string fileName = null;
			int fileNameVectorIndex = 0;

			ArrayList matchedFileNameVector = new ArrayList();


			while ( fileNameVectorIndex < fileNameVector.Count )
			{
				fileName = (string)fileNameVector[fileNameVectorIndex];
				fileNameVectorIndex++;

				// Dot entries and empty names are skipped; "." and ".." would otherwise cause
				// endless recursion. Subdirectories are queued for List and never matched.
				if ( (string.Compare(fileName, ".", true, System.Globalization.CultureInfo.InvariantCulture) != 0) && 
					(string.Compare(fileName, "..", true, System.Globalization.CultureInfo.InvariantCulture) != 0) && 
					(fileName.Length > 0) )
				{
					if ( IsDirectory(pathName + "/" + fileName) )
					{
						this.subDirectoryList.Add(pathName + "/" + fileName);
					}
					else
					{
						if ( IsMatch(pathName, Path.GetFileName(fileName)) )
							matchedFileNameVector.Add(fileName);
					}
				}
			}

			string[] result = new string[ matchedFileNameVector.Count ];
			fileNameVectorIndex = 0;

			for ( ; fileNameVectorIndex < matchedFileNameVector.Count ; fileNameVectorIndex++ )
			{
				result[fileNameVectorIndex] = (string)matchedFileNameVector[fileNameVectorIndex];
			}
			
			return result;
		}

		/// <summary>
		/// Consumes the directory queues, so a second call returns null. It also returns null when
		/// nothing matches or any Ls fails.
		/// </summary>
		public virtual string[] List()
		{
			ArrayList nameList = new ArrayList();
			
			while ( this.directoryList.Count > 0 )
			{
				this.subDirectoryList.Add(this.directoryList[0]);
				this.directoryList.RemoveAt(0);

				ArrayList fileNames = null;

				while ( this.subDirectoryList.Count > 0 )
				{
					string directory = (string)subDirectoryList[0];
					// Paths and names are upper-cased, so patterns must be upper-case to match.
					directory = directory.ToUpper();
					this.subDirectoryList.RemoveAt(0);

                    try
                    {
						fileNames = fileSystem.Ls(directory);
					}
					catch(IOException)
					{
						return null;
					}

					for (int i = 0; i < fileNames.Count; i++)
					{
						fileNames[i] = ((string)fileNames[i]).ToUpper();
					}

					string[] results = GetMatchedNames(directory, fileNames);

					for (int i = 0; i < results.Length; i++)
					{
						if ( results[i].ToUpper().StartsWith("DICOMDIR") )
						{
							Log.LogDebug( LogEvent.nameMatching, "DICOM object 'DicomDir' found and droped" );
						}
						else
						{
							nameList.Add(directory + "/" + results[i]);
						}
					}
				}
			}

			int size = nameList.Count;

			string[] names = null;

			if ( size > 0 )
			{
				names = new string[size];
				
				nameList.CopyTo(names);
			}

			if ( LogEvent.nameMatching.isOn )
			{
				System.Text.StringBuilder buffer = new StringBuilder();
				buffer.Append("Found total " + size + " files");

				buffer.Append("\n \t\tFile names are ");

				for(int i=0; i<size; i++)
				{
					buffer.Append( "\n\t\t\t\t[" + i + "] " + names[i]);
				}

				Log.LogInfo( LogEvent.nameMatching, buffer.ToString() );
			}
			
			return names;
		}
	}
}
