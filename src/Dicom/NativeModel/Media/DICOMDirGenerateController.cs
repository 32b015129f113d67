namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
	/// <see cref="Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media.IDICOMDirGenerate"/> Interface.
	/// </summary>

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
	using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
	using Zentevik.EvvaVex.Private.Base.Utilities.Config;
	using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
	using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
	using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
	using Zentevik.EvvaVex.Private.Connectivity.Utilities;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
	using Zentevik.EvvaVex.Private.Interfaces.Dicom;
	using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
	using Zentevik.EvvaVex.Private.Interfaces.Utilities;
	using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
	using Zentevik.EvvaVex.Public.Exceptions;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
	using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

	/// <summary>
	/// Generates or extends the DICOMDIR index of a repository. Init must run before generation,
	/// since it stores the media administration that every later step writes into.
	/// </summary>
	public class DICOMDirGenerateController : IDICOMController, IDICOMDirGenerate, IMediaAbort, IConfiguration
	{
		private const uint TagDICOMHomeDir = 805376036u;
		private const uint TagFileList = 805380123u;
		private const uint TagIconImageSequence = 8913408u;
		private const uint TagSOPClassUID = 524310u;
		private const uint TagPatientID = 1048608u;
		private const uint TagPatientName = 1048592u;

		private IDataObject configurationData;
		private IDICOMConnection dicomConnection;
		private IDataDictionary dataDictionary;
		internal IDICOMMediaAdministration dicomMediaAdministration;
		private IBroker contextBroker;
		private Boolean determineSeriesIconImage = Wall.RootGetBoolean("DetermineSeriesIconImage", false);
		private float totalComposites = 0;
		private float progress = 0;
		private IProgressListener progressListener;
		private bool abortAlreadyExecuted;

		private bool createInMemoryDicomdir;
		private bool isExtensibleRep;

		/// <summary>
		/// Constructor
		/// </summary>
		public DICOMDirGenerateController()
		{
			this.contextBroker = Broker.GetBroker("DICOM");
		}

		#region Init(bool configReadAllowed, bool configWriteAllowed, IDataRepository repository)
		/// <summary>
		/// <see cref="IDICOMController.Init(bool, bool, IDataRepository, IDICOMMediaAdministration)"/>
		/// </summary>
		/// <exception cref="FailException">If the user has no permissions.</exception>
		public void Init(bool configReadAllowed, bool configWriteAllowed, IDataRepository repository, IDICOMMediaAdministration administration)
		{
			this.createInMemoryDicomdir = administration.CreateInMemoryDicomdir;

			// Read access is always needed. Write access is only needed when the DICOMDIR is
			// written out rather than built in memory.
			if (!(configReadAllowed && ((createInMemoryDicomdir) || configWriteAllowed)))
			{
				String err = "Cannot generate DICOMDIR, repository configuration and/or media protection set to ReadAllowed=" + configReadAllowed + " and WriteAllowed=" + configWriteAllowed + ".";
				Log.LogUserRecoverableError(LogEvent.dicomMedia, err);
				throw new FailException(err);
			}
			this.dicomMediaAdministration = administration;
		}
		#endregion

		#region public ... Connection
		/// <summary>
		/// <see cref="IDICOMController.Connection"/>
		/// </summary>
		public virtual IDICOMConnection Connection
		{
			get
			{
				return this.dicomConnection;
			}

			set
			{
				this.dicomConnection = value;

				// Reset this value after each userlogin.
				this.isExtensibleRep = false;

				IDICOMExtensible extensibleDicomConnection = this.dicomConnection as IDICOMExtensible;
				if (extensibleDicomConnection != null)
				{
					this.isExtensibleRep = extensibleDicomConnection.IsExtensibleRep;
				}
			}
		}
		#endregion

		#region public ... Dictionary
		/// <summary>
		/// <see cref="IDICOMController.Dictionary"/>
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			get
			{
				return this.dataDictionary;
			}

			set
			{
				this.dataDictionary = value;
			}
		}
		#endregion

		#region public ... DicomDirGenerate(String filePath)

		/// <summary>
		/// <see cref="IDICOMDirGenerate.DicomDirGenerate(String, IProgressListener)"/>
		/// <exception cref="FailException">If the User has no permissions.</exception>
		/// <exception cref="ArgumentOutOfRangeException">If the ConfigurationData is in an incorrect format</exception>
		/// </summary>
		public virtual void DicomDirGenerate(String filePath, IProgressListener listener)
		{
			DicomDirGenerate(filePath, listener, null);
		}

		/// <summary>
		/// <see cref="IDICOMDirGenerate.DicomDirGenerate(String, IProgressListener)"/>
		/// <exception cref="FailException">If the User has no permissions.</exception>
		/// <exception cref="ArgumentOutOfRangeException">If the ConfigurationData is in an incorrect format</exception>
		/// </summary>
		public void DicomDirGenerate(String filePath, IProgressListener listener, List<string[]> patientDetails)
		{
			// Initialize the actual administration object.
			dicomMediaAdministration.InitAdminEmpty(null);
			// Generation starts from an empty administration, while DicomDirExtend adds to
			// whatever the administration already holds.
			dicomMediaAdministration.RegenerateDicomdirContext = true;

			progressListener = listener;

			// An empty path means the connection's home directory. The cast assumes the connection
			// implements IDICOMHomeDir and fails if it does not.
			if (filePath.Equals(""))
			{
				filePath = (this.dicomConnection as IDICOMHomeDir).DICOMHomeDir;
			}

			DicomDirAddFiles(filePath, patientDetails);
		}

		#endregion

		#region public ... DicomDirExtend(String filePath)
		/// <summary>
		/// <see cref="IDICOMDirGenerate.DicomDirExtend"/>
		/// <exception cref="FailException">Generic Exception.</exception>
		/// <exception cref="FailException">If the User has no permissions.</exception>
		/// <exception cref="ArgumentOutOfRangeException">If the ConfigurationData is in an incorrect format</exception>
		/// </summary>
		public virtual void DicomDirExtend(String filePath)
		{
			if (filePath.Equals(""))
			{
				filePath = (this.dicomConnection as IDICOMHomeDir).DICOMHomeDir;
			}

			DicomDirAddFiles(filePath, null);
		}
		#endregion

		#region ConfigurationData
		/// <summary>
		/// <see cref="IConfiguration.ConfigurationData"/>
		/// </summary>
		public virtual IDataObject ConfigurationData
		{
			get
			{
				return this.configurationData;
			}

			set
			{
				configurationData = value;
			}
		}
		#endregion

		/// <summary>
		/// <see cref="IMediaAbort.Abort"/>
		/// </summary>
		public virtual void Abort()
		{
			// Only sets a flag. The scan loop checks it before each file, so the file being read
			// still finishes before the abort throws.
			this.abortAlreadyExecuted = true;
		}

		private String[] BuildFileNameList(String[] selectedFileNames)
		{
			NameFilter builder = new NameFilter(this.dicomConnection, selectedFileNames);
			String[] returnList = builder.List();

			// An empty expansion is treated as an error rather than as an empty DICOMDIR.
			if (returnList != null && returnList.Length > 0)
			{
				return returnList;
			}
			else
			{
				throw new FailException(" Invalid FileList found in source");
			}
		}

		#region private .. DicomDirAddFiles(String filePath)
		/// <exception cref="ArgumentOutOfRangeException">If the ConfigurationData is in an incorrect format</exception>
		private void DicomDirAddFiles(String filePath, List<string[]> patientDetails)
		{

			this.abortAlreadyExecuted = false;

			ISopTypeMapping sopTypeMapping = this.dataDictionary as ISopTypeMapping;

			String dicomHomeDir = (this.dicomConnection as IDICOMHomeDir).DICOMHomeDir;

			if (dicomHomeDir == null)
			{
				dicomHomeDir = DAIUtil.GetStringValue(this.ConfigurationData, TagDICOMHomeDir);
			}

			// The path is normalised so that the prefix comparison below matches absolute file
			// names.
			dicomHomeDir = Path.GetFullPath(dicomHomeDir);

			ArrayList fileNames = new ArrayList();
			this.CollectFileNames(dicomHomeDir, filePath, ref fileNames);
			IDataObjectTypeDefinition seriesDefinition = this.dataDictionary.GetObjectTypeDefinition("SERIES");

			// With no SERIES definition, nothing is indexed, not even the files just collected.
			if (seriesDefinition == null)
			{
				Log.LogDebug(LogEvent.dicomdir, "In AddIconImageSequenceAtSeriesLevel ObjectTypeDefinition not found: SERIES");
				return;
			}
			Boolean seriesDefContainseIconImageSequence = seriesDefinition.HasAttributeDefinition(TagIconImageSequence);

			IDataObjectTypeDefinition imageDefinition = this.dataDictionary.GetObjectTypeDefinition("IMAGE");

			if (imageDefinition == null)
			{
				throw new NotPresentException("ObjectTypeDefinition not found: IMAGE");
			}

			Boolean imageDefContainseIconImageSequence = imageDefinition.HasAttributeDefinition(TagIconImageSequence);

			// Fetch the patient level values from the files and update the dicomdir object.
			Dictionary<string, object> patientIdList = null;
			if (patientDetails != null)
			{
				patientIdList = new Dictionary<String, object>(fileNames.Count);
			}
			bool atleastOneObjectIsAdded = false;
			for (int i = 0; i < fileNames.Count; i++)
			{

				if (this.abortAlreadyExecuted)
				{
					String abortNotification = "Abnormal Termination. Abort Requested.";
					Log.LogNonRecoverableError(LogEvent.dicomdir, abortNotification);
					// The abort surfaces as an IOException, so callers see it as a failed scan.
					throw new IOException(abortNotification);
				}

				// The file list is fully absolute or relative to the DICOM home dir
				String current = (String)fileNames[i];

				// Absolute names under the home directory become relative. The separator is dropped
				// too, so "C:\Home\A\IM1" with home "C:\Home" gives "A\IM1".
				if (current.StartsWith(dicomHomeDir, true, System.Globalization.CultureInfo.InvariantCulture))
				{
					current = current.Substring(dicomHomeDir.Length + (dicomHomeDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? 0 : 1));
				}

				// Settings other than default continues as before.
				DICOMDataObject fileMetaInformation = new DICOMDataObject();
				fileMetaInformation.Init(null, this.dataDictionary);

				DICOMDataObject dataObject = new DICOMDataObject();
				dataObject.Init(null, this.dataDictionary);
				IByteInputStream bufInput = null;

				try
				{
					// The full object, pixel data included, is read only when an icon sequence may
					// be needed. Otherwise the header is enough.
					if (imageDefContainseIconImageSequence || seriesDefContainseIconImageSequence)
					{
						bufInput =
							((IDataObjectURLInput)this.dicomConnection).ReadDataObject(
								current,
								fileMetaInformation,
								dataObject);
					}
					else
					{
						((IDataObjectURLInput)this.dicomConnection).ReadHeaderData(
							current,
							fileMetaInformation,
							dataObject);
					}
					
					try
					{
						String sopClassUID = DAIUtil.GetStringValue(dataObject, TagSOPClassUID);
						((IPkgDataObject)dataObject).Type = sopTypeMapping.SopClassUIDToDataObjectType(sopClassUID);

						dicomMediaAdministration.AddObject(fileMetaInformation, dataObject, current);

						if (progressListener != null)
						{
							// totalComposites counts only files gathered by the directory scan.
							// With an explicit file list it stays 0, and the reported fraction
							// divides by zero and becomes infinite.
							progress = progress + 1.0F;
							progressListener.ReportProgress(progress / totalComposites);
						}

						if (patientDetails != null)
						{
							String patientId = DAIUtil.GetStringValue(dataObject, TagPatientID);
							String originalPatientId = patientId;
							if (String.IsNullOrEmpty(patientId))
							{
								// A generated ID is used only as a key to remove duplicates. The
								// reported entry keeps the original, possibly empty, ID.
								patientId = DICOMUtils.GeneratePatientId(dataObject);
							}

							// Only the first file seen for each patient is added to
							// patientDetails.
							bool isPatientAvailable = patientIdList.ContainsKey(patientId);
							if (!isPatientAvailable)
							{
								String patientName = DAIUtil.GetStringValue(dataObject, TagPatientName);
								patientIdList.Add(patientId, null);
								patientDetails.Add(new string[] { patientName, originalPatientId });
							}
						}
						atleastOneObjectIsAdded = true;
					}
						
						// Extra $$$ guard of previous present object put into the DICOMDIR
					catch (OutAlreadyPresentException eop)
					{
						// A duplicate object is skipped and the loop carries on.
						if (LogEvent.dicomdir.isOn)
						{
							Log.LogInfo(LogEvent.dicomdir, "Object in file '" +
								PatientAnonymization.AnonymizePatientInfoForDeployment(current) +
								"' not Added (already present).", eop);
						}
						
					}
				}
				catch (FailException fe)
				{
					Log.LogWarning(LogEvent.dicomdir, "Error reading '" +
					PatientAnonymization.AnonymizePatientInfoForDeployment(current), fe);

					// A read failure is fatal on the last file if nothing has been added so far,
					// or at any point when SubErrorCode is 1. Otherwise the file is skipped.
					if (i == (fileNames.Count - 1) && !atleastOneObjectIsAdded)
					{
						throw;
					}
					else
					{
						if (fe.SubErrorCode == 1)
						{
							throw;
						}
					}

				}
				catch (Exception ex)
				{
					// Any other exception only skips the file.
					Log.LogWarning(LogEvent.dicomdir, "Error reading '" +
					PatientAnonymization.AnonymizePatientInfoForDeployment(current), ex);
				}
				finally
				{
					try
					{
						// Closing is best effort. A failure here must not hide the result of the
						// read.
						if (bufInput is IIOControl)
						{
							((IIOControl)bufInput).Close();
						}
					}
					catch (Exception)
					{
					}
				}

				((IDataObjectLazyBulk)dataObject).CloseLazyBulkData();

			}

			// The AddIconImageSequenceAtSeriesLevel step runs once, after every file has been
			// indexed.
			if (this.determineSeriesIconImage)
			{
				AddIconImageSequenceAtSeriesLevel();
			}
		}
	

		#endregion

		#region private ... AddIconImageSequenceAtSeriesLevel()

		/// <summary>
		/// For each series without an icon sequence, one image is deleted and then read again in
		/// full and re-added, so the icon data is available at series level.
		/// </summary>
		internal void AddIconImageSequenceAtSeriesLevel()
		{

			// First we need to determine whether the series contains one of the supported SOP Classes
			IDataObjectTypeDefinition seriesDefinition = this.dataDictionary.GetObjectTypeDefinition("SERIES");

			if (seriesDefinition == null)
			{
				Log.LogDebug(LogEvent.dicomdir, "In AddIconImageSequenceAtSeriesLevel ObjectTypeDefinition not found: SERIES");
				return;
			}

			Boolean iconImageSequenceIsAllowed = seriesDefinition.HasAttributeDefinition(TagIconImageSequence);

			// Check if iconImageSequence is allowed for series
			if (iconImageSequenceIsAllowed)
			{
				// Add a private iconImageSequence Attribute to Series Object.
				// Get a child and set as the Series iconImageSequence Attribute value.

				try
				{

					// Iteration through all family members does not make any sense because
					// they are all under the same root.
					IList patientList = this.dicomMediaAdministration.Root.GetChildrenOfType("PATIENT");

					for (int k = 0; k < patientList.Count; k++)
					{
						IList studyList = ((IHierarchicalDataObject)patientList[k]).GetChildrenOfType("STUDY");

						for (int j = 0; j < studyList.Count; j++)
						{
							IList seriesList = ((IHierarchicalDataObject)studyList[j]).GetChildrenOfType("SERIES");

							for (int i = 0; i < seriesList.Count; i++)
							{
								IDICOMMediaHierarchicalDataObject seriesDataObject = seriesList[i] as IDICOMMediaHierarchicalDataObject;

								// If a graphic attribute already exists, skip.
								if (seriesDataObject.HasAttribute(TagIconImageSequence))
								{
									continue;
								}

								IList imageList = seriesDataObject.Children;
								int imageListSize = imageList.Count;

								if (imageListSize > 0)
								{

									int imageIndex = 0;
									// index of the image to be used as icon
									if (imageListSize > 1)
									{
										// Picks the middle image, rounded down. For 4 images the
										// index is 1, for 5 it is 1, and for 2 it is 0.
										imageIndex = imageListSize / 2 - 1;
									}

									IDataObject image = imageList[imageIndex] as IDataObject;

									// Bad programming style: The object already exist in the
									// ram model, read once again from the url.
									string current = ((IRefObjectROID)image).RefObjectROID;
									// The image is deleted before it is re-added so that AddObject
									// does not reject it as already present.
									this.dicomMediaAdministration.DeleteObject(current);

									// Add the icon image sequence to the existing object.
									// Settings other then default continues as before.
									DICOMDataObject fileMetaInformation = new DICOMDataObject();
									fileMetaInformation.Init(null, this.dataDictionary);

									DICOMDataObject dataObject = new DICOMDataObject();
									dataObject.Init(null, this.dataDictionary);
									IByteInputStream bufInput = null;

									// If this read throws, the image has already been deleted and
									// stays out of the index, because only NoConnection and
									// NotPresent are caught below.
									bufInput =
									   ((IDataObjectURLInput)this.dicomConnection).ReadDataObject(
										   current,
										   fileMetaInformation,
										   dataObject);

									this.dicomMediaAdministration.AddObject(fileMetaInformation, dataObject, current);

									if (bufInput is IIOControl)
									{
										((IIOControl)bufInput).Close();
									}
								}
							}
						}
					}
				}
				catch (NoConnectionException nc)
				{
					// Should not happen now and will occur on dicomdir not available
					Log.LogDebug(LogEvent.dicomdir, "In AddIconImageSequenceAtSeriesLevel, No children found: ", nc);
				}
				catch (NotPresentException np)
				{
					Log.LogDebug(LogEvent.dicomdir, "In AddIconImageSequenceAtSeriesLevel, No children found: ", np);
				}

			}

			// Else not Allowed. Skip the addition.
		}
		#endregion

		#region private ... void CollectFileNames(String filePath)
		/// <summary>
		/// Appends to 'fileNames' .... ?
		/// </summary>
		private void CollectFileNames(String dicomHomeDir, String filePath, ref ArrayList fileNames)
		{
			// An explicit file list is used only for in-memory or extensible repositories.
			// Otherwise the directory at filePath is scanned.
			if (this.ConfigurationData.HasAttribute(TagFileList))
			{
				if (createInMemoryDicomdir || this.isExtensibleRep)
				{
					String[] selectedFileNames = DAIUtil.GetStringArrayValue(this.ConfigurationData, TagFileList);

					//
					// Sanity checks of the incomming file names. In case they contains wild card, then the
					// file names will be expanded by CollectFileNameFilter.
					String dicomHomeDirInUpper = dicomHomeDir.ToUpper();
					// The length of the prefix to strip, including the separator unless the home
					// directory already ends with one.
					int homeLength = dicomHomeDirInUpper.Length + 1;
					if (dicomHomeDirInUpper.EndsWith("\\"))
						homeLength -= 1;



					//
					// Remove the home dir from all file names
					if (selectedFileNames != null)
					{
						bool include = false;
						// The first wildcard stops the loop, and the whole list is then expanded
						// by NameFilter. Names already added before it are discarded.
						for (int i = 0; i < selectedFileNames.Length && !include; i++)
						{
							// Names are upper-cased in place, so the expansion also receives
							// upper-case names.
							selectedFileNames[i] = selectedFileNames[i].ToUpper();

							if (selectedFileNames[i].StartsWith(dicomHomeDirInUpper))
							{
								selectedFileNames[i] = selectedFileNames[i].Substring(homeLength);
							}

							if ((selectedFileNames[i].IndexOf("*") != -1)
								|| (selectedFileNames[i].IndexOf("?") != -1))
							{
								include = true;
							}
							else
							{
								// DICOMDIR files themselves are never indexed as objects.
								if (!selectedFileNames[i].EndsWith("DICOMDIR", true, CultureInfo.InvariantCulture))
								{
									fileNames.Add(selectedFileNames[i]);
								}
							}
						}

						if (include)
						{
							fileNames.Clear();
							String[] expandedFileNames = this.BuildFileNameList(selectedFileNames);
							fileNames.AddRange(expandedFileNames);
						}
					}

					return;
				}
			}

			this.CollectFileNames(filePath, ref fileNames);
		}

		/// <summary>
		/// Appends to 'fileNames' .... ?
		/// </summary>
		private void CollectFileNames(String filePath, ref ArrayList fileNames)
		{
			ArrayList fileList = ((IFileSystem)this.dicomConnection).Ls(filePath);
			for (int i = 0; i < fileList.Count; i++)
			{
				String current = (String)fileList[i];
				// Ls may return bare names. These are prefixed with the directory path to make
				// them full paths.
				if (!current.StartsWith(filePath))
				{
					current = filePath + SystemConstants.fileSeparator + current;
				}

				// Directory.Exists checks the local file system, not the connection, so recursion
				// into subdirectories depends on the path being local.
				if (Directory.Exists(current))
				{
					this.CollectFileNames(current, ref fileNames);
				}
				else
				{
					// Any path containing DICOMDIR, in any case, is not indexed. Its presence
					// marks the existing index as stale.
					if (current.ToUpper(CultureInfo.InvariantCulture).IndexOf("DICOMDIR") >= 0)
					{
						this.dicomMediaAdministration.DicomDirObjectIsUptoDate = false;
					}
					else
					{
						fileNames.Add(current);
						// This is the progress denominator. It is never reset, so it keeps adding
						// up over repeated calls on the same instance.
						totalComposites++;
					}
				}
			}
		}
		#endregion
	}
}
