/*
 * Writes data objects to files through a DICOM access connection. Objects arrive either all at
 * once through StoreObject/StoreObjects, or one by one through the Push methods, where the pushed
 * sequence index links a child to its parent. Each object is remembered in fileNameMap under its
 * index or identifier, along with its configured name-tag attributes. For objects that are
 * written, the name is built from those attribute values, taken from the object and from its
 * ancestors in the map. The name gets a counter suffix based on the files the connection already
 * lists, is recorded as a FileNameObject in FileNameObjectCollection, and the object goes to
 * WriteDataObject. Init must run before any store or push, because it sets the broker, the
 * connection and the collection. Once ControlModel is set, PushObject skips all of this and writes
 * a re-rendered image to the one file name fixed from the control model.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Drawing;

using McsWall=Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall;
using McsInt=Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities.Copy;
using McsOrderedCollection=Zentevik.EvvaVex.Private.Base.Utilities.Collections.OrderedCollection;
using McsBroker=Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker;
using McsDataItemsFactoryUtil=Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil;
using McsBulkDataUtil=Zentevik.EvvaVex.Private.Base.DataAccess.Bulk.BulkDataUtil;
using McsDAIUtil=Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
using McsDAIDictionaryUtil=Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil;
using McsLog=Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using McsBaseLogEvent=Zentevik.EvvaVex.Private.Base.Utilities.Logging.BaseLogEvent;
using McsConfigUtil=Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigUtil;
using McsSystemConstants=Zentevik.EvvaVex.Private.Base.Utilities.Config.SystemConstants;

using McsIDataDictionary=Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary;
using McsIDataSink=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataSink;
using McsIDataSinkConnection=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataSinkConnection;
using McsIDataStore=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataStore;
using McsIDataAttribute=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttribute;
using McsIDataAttributeValue=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue;
using McsIDataObject=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using McsIDataObjectWriteAccess=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess;
using McsIDataObjectFactory=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectFactory;
using McsIPersistentDataObject=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IPersistentDataObject;
using McsIHierarchicalDataObject=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IHierarchicalDataObject;
using McsIHierarchicalDataObjectModify=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IHierarchicalDataObjectModify;
using McsIDataObjectModify=Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectModify;
using McsIBulkDataCluster=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkDataCluster;
using McsIBulkData=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData;
using McsIInitialize=Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC.IInitialize;

using McsIDICOMConnection=Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMConnection;
using McsIDataObjectURLOutput=Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDataObjectURLOutput;
using McsIMultiFormatController=Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat.IMultiFormatController;
using McsIPkgDataObject=Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject;
using McsIBulkDataMemory=Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk.IBulkDataMemory;
using McsIFileSystem=Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IFileSystem;
using McsIOrderedCollection=Zentevik.EvvaVex.Private.Interfaces.Utilities.IOrderedCollection;
using McsIConfiguration=Zentevik.EvvaVex.Private.Interfaces.Utilities.IConfiguration;
using McsPatientAnonymization=Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.PatientAnonymization;
using McsIPresentationStateUtilities=Zentevik.EvvaVex.Private.Interfaces.Process.IPresentationStateUtilities;
using McsIImageProcessor=Zentevik.EvvaVex.Private.Interfaces.Viewing.IImageProcessor;
using McsICodecControl=Zentevik.EvvaVex.Private.Interfaces.Viewing.ICodecControl;


namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
	public class MultiFormatWriteController : MarshalByRefObject, McsIMultiFormatController, McsIDataStore, McsIDataSinkConnection, McsIConfiguration, McsIInitialize
	{
		/// <summary>
		/// Reads three switches from the "MultiFormat" wall once per process; each defaults to
		/// false when absent, and all instances share them.
		/// </summary>
		static MultiFormatWriteController()
		{
			McsWall wall = McsWall.RootGetWall("MultiFormat");
			ibhEatsBulk = McsWall.GetBoolean(wall, "ibhEatsBulk", false);
			useObjectTypeForEmptyFileName = McsWall.GetBoolean(wall, "useObjectTypeForEmptyFileName", false);
			useObjectTypeForHierarchyFileName = McsWall.GetBoolean(wall, "useObjectTypeForHierarchyFileName", false);
		} // MultiFormatWriteController() static constructor


		#region data members
		/// <summary>
		/// Tag read from the ControlModel object to give the target file name; a missing value
		/// makes the setter throw.
		/// </summary>
		private const uint targetFileNameTag = 0x40015611;
		/// <summary>
		/// Tag of the configuration array that lists which attributes make up a generated file
		/// name, in order.
		/// </summary>
		private const uint nameTagsConfigTag = 0x3001102B;
		/// <summary>
		/// Tag for the requested output file name in configuration or input parameters;
		/// AddFileNameToCollection also uses it to store the final name on each FileNameObject.
		/// </summary>
		private const uint fileNameTag = 0x30012023;
		/// <summary>
		/// Tag read as a 16-bit compression value at Init and attached to written objects as a
		/// context value when it is above zero.
		/// </summary>
		private const uint compressionFactorTag = 0x30011205;
		/// <summary>
		/// Tag whose path value is trimmed to a bare file name by GetDocumentFileName for
		/// encapsulated document types.
		/// </summary>
		private const uint documentFileNameTag = 0x00420010;
		/// <summary>
		/// Presence of this tag marks an object as embedded in the embedded-document and PDF
		/// contexts.
		/// </summary>
		private const uint encapsulatedDocumentTag = 0x00420011;
		/// <summary>
		/// Tag compared case-insensitively against "application/pdf" in the PDF context.
		/// </summary>
		private const uint mimeTypeTag = 0x00420012;
		/// <summary>
		/// In the other contexts, presence of either this tag or dataSetPixelDataTag marks an
		/// object as embedded; in the IBH context both are also tried as bulk data sources.
		/// </summary>
		private const uint pixelDataTag = 0x7FE00010;
		private const uint dataSetPixelDataTag = 0x2001107D;

		/// <summary>
		/// When true and the context is IBH, embedded pixel bulk data is copied into a memory
		/// buffer instead of being written.
		/// </summary>
		private static bool ibhEatsBulk;
		private static bool useObjectTypeForEmptyFileName;
		private static bool useObjectTypeForHierarchyFileName;
		/// <summary>
		/// Push index of the image in cachePushedImage; -1 means no image is cached.
		/// </summary>
		private int cachePushedImageIndex = -1;
		private McsIDataObject configurationData;
		private McsIDICOMConnection accessConnection;
		private McsBroker contextBroker;
		/// <summary>
		/// Configured name tags; after Init or a ConfigurationData set this is never null (empty
		/// when not configured), and nameValues and fileNameAttributeValues are kept at the same
		/// length.
		/// </summary>
		private uint[] nameTags;
		/// <summary>
		/// String value per name tag for the object being named; a null entry is left out of the
		/// file name.
		/// </summary>
		private string[] nameValues;
		/// <summary>
		/// Attribute per name tag for the current object, copied onto its FileNameObject when the
		/// name is generated.
		/// </summary>
		private McsIDataAttribute[] fileNameAttributeValues;
		/// <summary>
		/// True for the ASCII, UNICODE, TEXT and XML contexts, where every handled object is
		/// written, not just embedded ones.
		/// </summary>
		private bool fullHierarchyContext;
		private bool ibhContext;
		/// <summary>
		/// Ordered collection of FileNameObject items, one for each name produced by
		/// ConstructOutputFileName.
		/// </summary>
		private IList fileNameObjectCltn;
		/// <summary>
		/// Last non-embedded Image pushed; a Frame pushed right after it is reparented to it.
		/// </summary>
		private McsIDataObject cachePushedImage;
		/// <summary>
		/// Position of the current object in a push sequence, starting at 1; 0 means store mode, or
		/// that no push sequence is open.
		/// </summary>
		private int pushIndex;
		/// <summary>
		/// Maps a push index (int) or identifier (string) to a list whose first item is the parent
		/// key and whose remaining items are that object's name-tag attributes.
		/// </summary>
		private Hashtable fileNameMap;
		/// <summary>
		/// Explicit base name from parameters or from an embedded document; when set it replaces
		/// the generated name.
		/// </summary>
		private string outputfileName;
		private bool fileNameSpecified;
		private string currentFileName;
		/// <summary>
		/// Value from compressionFactorTag; 0 when absent, and then nothing is attached to written
		/// objects.
		/// </summary>
		private int compressionRatio;
		private bool isEmbeddedObject;
		private bool isPdfObject;
		#endregion data members

		#region Initialisation

		/// <summary>
		/// Must be called before storing or pushing. brokerContext selects the behaviour:
		/// full-hierarchy, IBH, embedded-document or PDF mode. config together with inParamsData
		/// supplies the name tags, the requested file name and the compression value.
		/// </summary>
		public virtual void Init(McsIDataSink sink, McsIDataSinkConnection sinkConnection, McsIDICOMConnection accessLevel, string brokerContext, McsIDataObject config, McsIDataObject inParamsData)
		{
			accessConnection = accessLevel;
			configurationData = config;
			contextBroker = McsBroker.GetBroker(brokerContext);
			// This test is an exact, case-sensitive match on brokerContext, while the embedded and
			// PDF tests below ignore case and use the broker's ContextName.
			fullHierarchyContext = brokerContext.Equals("MULTIFORMAT_ASCII") || brokerContext.Equals("MULTIFORMAT_UNICODE") || 
													brokerContext.Equals("MULTIFORMAT_TEXT") || brokerContext.Equals("MULTIFORMAT_XML");
			ibhContext = brokerContext.Equals("MULTIFORMAT_IBH");
			if (String.Compare(contextBroker.ContextName, "MULTIFORMAT_EMBEDDED_DOCUMENT", true, CultureInfo.InvariantCulture) == 0)
			{
				isEmbeddedObject = true;
			}
			if (String.Compare(contextBroker.ContextName, "MULTIFORMAT_PDF", true, CultureInfo.InvariantCulture) == 0)
			{
				isPdfObject = true;
			}
			// Parameters are read before the name tags, so the input parameters can override the
			// configuration for the file name and compression, but not for the name tags.
			ParameterValues(config, inParamsData);
			CheckForConfiguredNameTags();
			// The collection is rebuilt on every Init, so names from an earlier use of the
			// instance are dropped.
			fileNameObjectCltn = new McsOrderedCollection();
		} // Init()

		/// <summary>
		/// Null until Init has run.
		/// </summary>
		public virtual IList FileNameObjectCollection
		{
			get
			{
				return fileNameObjectCltn;
			}
		} // FileNameObjectCollection
		#endregion Initialisation

		#region Accessing properties

		public virtual McsIDataObject ConfigurationData
		{
			get
			{
				return configurationData;
			}
			// Setting new configuration reloads the name tags and clears the per-object name
			// values held so far.
			set
			{
				configurationData = value;
				CheckForConfiguredNameTags();
			}
		}
		#endregion Accessing properties

		#region store methods
		public virtual void StoreObject(McsIDataObject dataObject, McsIPersistentDataObject parent, out McsIPersistentDataObject objectPersistentData)
		{
			// Only the object itself is returned, cast to the persistent type; the result is null
			// when the object does not implement it.
			objectPersistentData = null;
			HandleOneObject(dataObject, parent, -1);
			objectPersistentData = dataObject as McsIPersistentDataObject;
		} // StoreObject()

		/// <summary>
		/// Each stored object goes into objectCltn. An OutAlreadyPresentException from one object
		/// is collected and the loop carries on; any other exception ends the loop at once and
		/// propagates.
		/// </summary>
		public virtual void StoreObjects(IList dataObjectCltn, McsIPersistentDataObject parent, out IList objectCltn)
		{
			int totalCnt = dataObjectCltn.Count;
			McsOrderedCollection cltn = new McsOrderedCollection(totalCnt);
			objectCltn = cltn;
			int handledObjects = 0;
			try
			{
				StringBuilder msgBuilder = null;
				for (int i = 0; i < totalCnt; i++)
				{
					try
					{
						McsIDataObject dataObject = (McsIDataObject) dataObjectCltn[i];
						HandleOneObject(dataObject, parent, -1);
						cltn.Add(dataObject);
						handledObjects++;
						continue;
					}
					catch (Public.Exceptions.OutAlreadyPresentException be)
					{
						// The first collected exception contributes its error code, and later ones
						// add their messages, one per line.
						if (msgBuilder == null)
						{
							msgBuilder = new StringBuilder("" + be.ErrorCode);
						}
						else
						{
							msgBuilder.Append(McsSystemConstants.eol + be.Message);
						}
						continue;
					}
				}
				// The combined exception is thrown only after every object has been tried, so all
				// the other objects are still stored.
				if (msgBuilder != null)
				{
					throw new Public.Exceptions.OutAlreadyPresentException(msgBuilder.ToString());
				}
			}
			finally
			{
				// Runs on success and on failure alike. For example, 3 of 5 stored logs "Only 3 of
				// 5 objects have been stored."
				if (handledObjects != totalCnt)
				{
					McsLog.LogUserRecoverableError(LogEvent.multiformatWrite, "Only " + handledObjects + " of " + totalCnt + " objects have been stored.");
				}
			}
		} // StoreObjects()

		#endregion store methods

		#region push methods
		/// <summary>
		/// this method in not solely responsible for one object, although its name seems to suggest
		/// </summary>
		public virtual void PushObject(McsIDataObject dataObject, int parentSequenceNumber, int transferControl)
		{
			// With a control model set, pushes skip naming and the hierarchy entirely; a null
			// object passes through GetScaledImage unchanged.
			if (multiFormatSettings != null)
			{
				McsIDataObject scaledImage = GetScaledImage(dataObject);
				WriteToConnection(fileName, scaledImage);
				return;
			}
			// A transferControl of 0 or 3 starts a new sequence, so the first non-null object gets
			// pushIndex 1. A value of 2 or 3 closes the sequence after the object, and 3 does both
			// for a single object.
			if (transferControl == 0 || transferControl == 3)
			{
				pushIndex = 0;
			}
			// A null object keeps the index unchanged, and HandleOneObject writes it as an empty
			// entry.
			if (dataObject != null)
			{
				pushIndex++;
			}
			HandleOneObject(dataObject, null, parentSequenceNumber);
			if (transferControl == 2 || transferControl == 3)
			{
				pushIndex = 0;
			}
		} // PushObject()

		/// <summary>
		/// The bulk cluster is ignored; bulk data is reached through the object's own attributes.
		/// </summary>
		public virtual void PushObjectWithBulk(McsIDataObject dataObject, int parentSequenceNumber, int transferControl, McsIBulkDataCluster dataCluster)
		{
			PushObject(dataObject, parentSequenceNumber, transferControl);
		}

		/// <summary>
		/// Every object gets the same parentSequenceNumber and transferControl, so a value of 3
		/// resets the index around each object.
		/// </summary>
		public virtual void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
		{
			int totalCnt = dataObjects.Count;
			for (int i = 0; i < totalCnt; i++)
			{
				PushObject((McsIDataObject) dataObjects[i], parentSequenceNumber, transferControl);
			}
		} // PushObjects()

		public virtual void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl, McsIBulkDataCluster dataCluster)
		{
			PushObjects(dataObjects, parentSequenceNumber, transferControl);
		}
		#endregion push methods

		/// <summary>
		/// Does nothing; the connection passed to Init is left as it is.
		/// </summary>
		public virtual void CloseSinkConnection()
		{
		}

		/// <summary>
		/// Always returns null, and any value set is discarded.
		/// </summary>
		public virtual string Name
		{
			get
			{
				return null;
			}
			set
			{}
		}

		/// <summary>
		/// Target name for control-model pushes, computed once when ControlModel is set.
		/// </summary>
		protected string fileName;
		/// <summary>
		/// When non-null, PushObject switches to writing re-rendered images.
		/// </summary>
		protected McsIDataObject multiFormatSettings;

		public virtual McsIDataObject ControlModel
		{
			get
			{
				return multiFormatSettings;
			}
			// A null value throws FailException, and so does a value without the target file name
			// tag.
			set
			{
				if (value != null)
				{
					multiFormatSettings = value;
					fileName = McsDAIUtil.GetStringValue(value, targetFileNameTag);
					if (fileName == null)
					{
						string msg = "File Name not present in initObject";
						McsLog.LogUserRecoverableError(LogEvent.multiformatWrite, msg);
						throw new Public.Exceptions.FailException(msg);
					}
					// The counter suffix is chosen here, once, so every later control-model push
					// is written under this same name.
					fileName = ConstructUniqueFileName(fileName);
				}
				else
				{
					throw new Public.Exceptions.FailException("Init object supplied is null");
				}
			}
		} // ControlModel


		/// <summary>
		/// A missing configuration or a missing tag array leaves the name tags empty, and the file
		/// name then falls back to "IF" or the object type.
		/// </summary>
		private void CheckForConfiguredNameTags()
		{
			uint[] nameTags = null;
			if (configurationData != null)
			{
				// The configuration holds signed ints; they are reinterpreted as unsigned tags, so
				// a high-bit tag such as 0x80000000 keeps its bit pattern.
				int[] value = McsConfigUtil.GetConfigLongArrayValue(configurationData, nameTagsConfigTag, false);
				if (value != null)
				{
					nameTags = new uint[value.Length];
					McsInt.Int32sToUInt32s(value, nameTags);
				}
			}
			NameTags = nameTags;
		} // CheckForConfiguredNameTags()


		/// <summary>
		/// The single place where the three name arrays are given matching lengths; the loops over
		/// nameTags index the other two arrays with the same index.
		/// </summary>
		private uint[] NameTags
		{
			set
			{
                if (value == null)
				{
					value = new uint[0];
				}
				nameTags = value;
				nameValues = new string[nameTags.Length];
				fileNameAttributeValues = new McsIDataAttribute[nameTags.Length];
			}
		} // NameTags


		/// <summary>
		/// Returns the next file name and records it in FileNameObjectCollection. Name-tag
		/// attributes are attached only for generated names, not for an explicit outputfileName.
		/// </summary>
		protected internal virtual string ConstructOutputFileName(string objectType)
		{
			bool populateNameTags = true;
			if (outputfileName == null)
			{
				currentFileName = ConstructFileName(objectType);
				AddFileNameToCollection(currentFileName, populateNameTags);
			}
			else
			{
				// Everything from the first dot on is dropped, and the field itself is changed.
				// For example, "report.v2.pdf" becomes "report" and then gets a counter suffix.
				if (outputfileName.Contains("."))
				{
					int i = outputfileName.IndexOf('.');
					outputfileName = outputfileName.Remove(i);
				}
				currentFileName = ConstructUniqueFileName(outputfileName);
				AddFileNameToCollection(currentFileName, false);
			}
			return currentFileName;
		}


		/// <summary>
		/// use the data object's attribues to generate file name key
		/// </summary>
		protected internal virtual string ConstructFileName(string objectType)
		{
			// Joins the non-null name values with '_'. In full-hierarchy contexts, when the switch
			// is on, the object type comes first.
			StringBuilder key = new StringBuilder();
			bool isFirst = true;
			if (useObjectTypeForHierarchyFileName && fullHierarchyContext && objectType != null && objectType.Length > 0)
			{
				key.Append(objectType);
				isFirst = false;
			}
			for (int i = 0; i < nameValues.Length; i++)
			{
				if (nameValues[i] != null)
				{
					if (isFirst)
					{
						isFirst = false;
					}
					else
					{
						key.Append('_');
					}
					key.Append(nameValues[i]);
				}
			}
			// Only ASCII letters, digits and '_' are kept. For example, values "AB-1", null and
			// "7.2" give key "AB1_72".
			StringBuilder validatedKey = new StringBuilder();
			int keyLen = key.Length;
			for (int j = 0; j < keyLen; j++)
			{
				char c = key[j];
				if (('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9') || c == '_')
				{
					validatedKey.Append(c);
				}
			}
			string retKey = validatedKey.ToString();
			// When nothing usable is left, the name falls back to the object type if the wall
			// switch allows it, and otherwise to "IF".
			if (retKey == null || retKey.Equals(""))
			{
				if (useObjectTypeForEmptyFileName && objectType != null && objectType.Length > 0)
				{
					retKey = objectType;
				}
				else
				{
					retKey = "IF";
				}
			}
			retKey = ConstructUniqueFileName(retKey);
			return retKey;
		} // ConstructFileName()


		/// <summary>
		/// Adds a counter to fileName based on the names the connection already lists. Any listed
		/// name that starts with fileName counts as 1 or more. A suffix such as "_00007." counts as
		/// 7, and the result uses the largest count plus 1.
		/// </summary>
		protected string ConstructUniqueFileName(string fileName)
		{
			ArrayList filelist = null;
			try 
			{
				// An IOException from the listing is taken as an empty target, and the name is
				// returned unchanged.
				filelist = ((McsIFileSystem)accessConnection).Ls("");
			} 
			catch (System.IO.IOException)
			{
				// file did not exist, not to worry may be this is the first file
			}

			if (filelist != null && filelist.Count > 0)
			{
				int maxExistingNo = 0;
				for (int i = 0, cnt = filelist.Count; i < cnt; i++)
				{
					FileInfo file = new System.IO.FileInfo((string)filelist[i]);
					string fname = file.Name;
					// This is a prefix match, so "IFX.dcm" also counts as an existing "IF" file,
					// with count 1.
					if (fname.IndexOf(fileName) == 0)
					{
						if (maxExistingNo == 0)
						{
							maxExistingNo = 1;
						}
						try
						{
							// The counter is the text between the character right after the prefix
							// and the next dot. For example, "IF_00007.dcm" gives "00007" and so
							// 7, while "IF.dcm" fails to parse and only the count of 1 remains.
							string counterLabel = fname.Substring(fileName.Length);
							int no;
							int endOfCounterLabel = counterLabel.IndexOf('.', 1);
							if (endOfCounterLabel > 1)
							{
								no = int.Parse(counterLabel.Substring(1, endOfCounterLabel - 1), CultureInfo.InvariantCulture);
							}
							else
							{
								no = int.Parse(counterLabel.Substring(1), CultureInfo.InvariantCulture);
							}
							if (maxExistingNo < no)
							{
								maxExistingNo = no;
							}
						} 
						catch (Exception)
						{
							// format of filename recognized; ignore that unrecognized file
						}
					}
				}
				// Counts below 99999 are zero-padded to five digits: a maximum of 7 gives
				// "IF_00008", and a lone "IF.dcm" gives "IF_00002".
				if (maxExistingNo > 0 && maxExistingNo < 99999)
				{
					string numLabel = "00000" + (maxExistingNo + 1);
					fileName = fileName + "_" + numLabel.Substring(numLabel.Length - 5);
				}
				else if (maxExistingNo >= 99999)
				{
					// From 99999 on no padding applies, so a maximum of 99999 gives "IF_100000".
					fileName = fileName + "_" + (maxExistingNo + 1);
				}
			}
			return fileName;
		} // ConstructUniqueFileName()


		/// <summary>
		/// Builds a FileNameObject on the PIM dictionary that holds the name as an LO string. It
		/// can also carry the attributes captured by the last PopulateNameValues, and it is
		/// appended to the shared collection.
		/// </summary>
		protected void AddFileNameToCollection(string fileName, bool populateNameTags)
		{
			string fileNameObjectDataValue = fileName;
			McsIDataObject fileNameObject = McsDataItemsFactoryUtil.CreateIDataObject(contextBroker);
			((McsIPkgDataObject) fileNameObject).Init(null, McsDAIDictionaryUtil.PIMDictionary);
			McsIDataObjectWriteAccess fnObject = (McsIDataObjectWriteAccess) fileNameObject;
			fnObject.SetString(fileNameTag, (int) VR.LO, -1,
			                   new string[] {fileNameObjectDataValue});
			if (populateNameTags)
			{
				for (int i = 0; i < nameTags.Length; i++)
				{
					if (fileNameAttributeValues[i] != null)
					{
						((McsIDataObjectModify) fileNameObject).AddAttribute(fileNameAttributeValues[i]);
					}
				}
			}
			((McsIPkgDataObject) fileNameObject).Type = "FileNameObject";
			((McsIOrderedCollection) fileNameObjectCltn).Add(fileNameObject);
		} // AddFileNameToCollection()


		/// <summary>
		/// Decides whether the object is embedded for the current context, records it in
		/// fileNameMap for later children, keeps track of the Frame parent image, and writes the
		/// object when the context calls for it. pushParentIndex is -1 for store calls.
		/// </summary>
		protected virtual void HandleOneObject(McsIDataObject dataObject, McsIDataObject hierarchicalParent, int pushParentIndex)
		{
			// A null object is passed on as an empty write, with an empty name, and no naming
			// state changes.
			if (dataObject == null)
			{
				WriteToConnection("", null);
				return;
			}
			string type = dataObject.Type;
			if (LogEvent.multiformatDetails.isOn)
			{
				McsLog.LogInfo(LogEvent.multiformatDetails, "Handling DataObjectType " + type);
			}
			// Embedded means an encapsulated document in the embedded-document context, an
			// encapsulated document with a PDF MIME type in the PDF context, and pixel data in all
			// other contexts.
			bool isEmbedded = false;
            if (isEmbeddedObject)
			{
				isEmbedded = dataObject.HasAttribute(encapsulatedDocumentTag);
			}
			else if (isPdfObject)
			{
				isEmbedded = dataObject.HasAttribute(encapsulatedDocumentTag);
				if (isEmbedded)
				{
					string mimeType = McsDAIUtil.GetStringValue(dataObject, mimeTypeTag);
					if (String.Compare(mimeType, "application/pdf", true, CultureInfo.InvariantCulture) != 0)
					{
						isEmbedded = false;
					}
				}
			}
			else
			{
				isEmbedded = dataObject.HasAttribute(pixelDataTag) || dataObject.HasAttribute(dataSetPixelDataTag);
			}
			// Frames get special handling below: outside full-hierarchy contexts they are
			// rewrapped under their parent image.
			bool isFrame = dataObject.IsKindOfType("Frame");

			if (fileNameMap == null)
			{
				fileNameMap = new Hashtable();
			}
			// Parent key for push mode. A parentIndex of 0 ends the ancestor walk in
			// PopulateNameValues, and store mode always uses 0.
			int parentIndex = (pushIndex > 0) ? pushParentIndex : 0;
			// Only non-embedded objects are entered as possible parents. In push mode the key is
			// the push index, and in store mode it is the identifier, with "" when there is no
			// parent.
			if (!isEmbedded)
			{
				if (pushIndex > 0)
				{
					PopulateFileNameMap(dataObject, pushIndex, parentIndex);
				}
				else
				{
					string parentIdentifier = "";
					if (hierarchicalParent != null)
					{
						parentIdentifier = GetIdentifier(hierarchicalParent);
					}
					PopulateFileNameMap(dataObject, GetIdentifier(dataObject), parentIdentifier);
				}
			}
			// Any push of something other than a Frame clears the cached image, so a Frame can
			// attach only to the image pushed just before it, with its other Frames in between.
			if (cachePushedImage != null && pushParentIndex >= 0 && !isFrame)
			{
				cachePushedImage = null;
				cachePushedImageIndex = -1;
			}
			// Only non-embedded Images are cached; store calls never cache because pushParentIndex
			// is -1 there.
			if (pushParentIndex >= 0 && !isEmbedded && dataObject.IsKindOfType("Image"))
			{
				cachePushedImageIndex = pushIndex;
				cachePushedImage = dataObject;
			}

			// In the IBH context the bulk pixel data is copied into a broker-made memory buffer
			// that is then disposed, and nothing is written for the object.
			if (ibhEatsBulk && ibhContext)
			{
				if (isEmbedded)
				{
					McsIDataAttributeValue bulkAttributeValue = McsDAIUtil.GetBulkDataValue(dataObject, pixelDataTag);
					if (bulkAttributeValue == null)
					{
						bulkAttributeValue = McsDAIUtil.GetBulkDataValue(dataObject, dataSetPixelDataTag);
					}
					if (bulkAttributeValue != null)
					{
						McsIBulkData bulkDataItem = (McsIBulkData) bulkAttributeValue;
						McsIBulkDataMemory bulkDataMemory = (McsIBulkDataMemory) contextBroker.CreateInstance("IBulkData");
						bulkDataMemory.Init(bulkDataItem.Size);
						McsBulkDataUtil.BulkDataCopyTo(bulkDataItem, bulkDataMemory);
						bulkDataMemory.Dispose();
					}
				}
			}

			// The IBH context never writes from here. Other contexts write embedded objects, and
			// in full-hierarchy contexts they write every object.
			if (!ibhContext)
			{
				if (isEmbedded || fullHierarchyContext)
				{
					// In push mode, and for a store without a parent, the walk uses the int key; a
					// store with a parent uses the parent's identifier.
					if (pushIndex > 0 || hierarchicalParent == null)
					{
						PopulateNameValues(dataObject, parentIndex);
					}
					else if (hierarchicalParent != null)
					{
						PopulateNameValues(dataObject, GetIdentifier(hierarchicalParent));
					}
					if (!fileNameSpecified)
					{
						// in this case we are just storing information and not asked to choose file name
						// set outputfileName = embedded object file name
						if (nameTags == null || nameTags.Length == 0)
						{
							// Applies only when neither a file name nor name tags are configured;
							// a document path gives the base name, and a null path leaves the
							// generated name in use.
							if ((String.Compare(type, "EncapsulatedPDF", true, CultureInfo.InvariantCulture) == 0) || (String.Compare(type, "EmbeddedDocument", true, CultureInfo.InvariantCulture) == 0))
							{
								outputfileName = GetDocumentFileName(McsDAIUtil.GetStringValue(dataObject, documentFileNameTag));
							}
						}
					}
					// Must follow PopulateNameValues, because the generated name and the attached
					// attributes come from the values it just filled in.
					string key = ConstructOutputFileName(type);
					if (isFrame && !fullHierarchyContext)
					{
						if (hierarchicalParent != null)
						{
							dataObject = SetParentChildHierarchy(hierarchicalParent, dataObject);
						}
						else if (pushParentIndex >= 0)
						{
							// The Frame must name the cached image as its parent. Otherwise
							// FailException is thrown, marked as already logged.
							if (pushParentIndex != cachePushedImageIndex)
							{
								string msg = "Caller violates assumed pre-order-depth-first in handling Frames below Images, when trying to write " + key + " (push is with " + pushParentIndex + " as parentIndex but " + cachePushedImageIndex + " is cachedIndex)";
								McsLog.LogNonRecoverableError(LogEvent.multiformatWrite, msg);
								Public.Exceptions.FailException ex = new Public.Exceptions.FailException(msg);
								ex.AlreadyLogged = true;
								throw ex;
							}
							dataObject = SetParentChildHierarchy(cachePushedImage, dataObject);
						}
					}
					// The object written may be a new hierarchical wrapper, not the object passed
					// in.
					WriteToConnection(key, dataObject);
				}
			}
		} // HandleOneObject()


		/// <summary>
		/// Keeps the part after the last '/' or '\' and removes characters that are invalid in file
		/// names for the platform. For example, "C:\docs\a.pdf" gives "a.pdf".
		/// </summary>
		private static string GetDocumentFileName(string documentFileName)
		{
			if (documentFileName == null)
			{
				return null;
			}
			int lastSeparator = documentFileName.LastIndexOfAny(new char[] { '/', '\\' });
			string name = documentFileName.Substring(lastSeparator + 1);
			char[] invalidChars = Path.GetInvalidFileNameChars();
			StringBuilder nameBuilder = new StringBuilder(name.Length);
			foreach (char c in name)
			{
				if (Array.IndexOf(invalidChars, c) < 0)
				{
					nameBuilder.Append(c);
				}
			}
			return nameBuilder.ToString();
		} // GetDocumentFileName()


		/// <summary>
		/// Replaces any earlier entry for the same key; item 0 is the parent key, followed by the
		/// object's attributes for the configured name tags that it has.
		/// </summary>
		private void PopulateFileNameMap(McsIDataObject dataObject, object dataInfo, object parentInfo)
		{
			ArrayList dataInfos = new ArrayList();
			fileNameMap[dataInfo] = dataInfos;
			dataInfos.Add(parentInfo);
			for (int i = 0; i < nameTags.Length; i++)
			{
				if (dataObject.HasAttribute(nameTags[i]))
				{
					dataInfos.Add(dataObject.GetAttribute(nameTags[i]));
				}
			}
		} // PopulateFileNameMap()


		/// <summary>
		/// Fills the name arrays first from the object and then from each ancestor, following
		/// parent keys through fileNameMap until 0 or "". A later ancestor overwrites an earlier
		/// value for the same tag, so the topmost ancestor that has a tag decides its value.
		/// </summary>
		private void PopulateNameValues(McsIDataObject dataObject, object parentKey)
		{
			// Fresh arrays are made for every object, so values from a previously named object
			// never leak into this one.
			nameValues = new string[nameTags.Length];
			fileNameAttributeValues = new McsIDataAttribute[nameTags.Length];
			for (int i = 0; i < nameTags.Length; i++)
			{
				if (dataObject.HasAttribute(nameTags[i]))
				{
					McsIDataAttribute attribValue = dataObject.GetAttribute(nameTags[i]);
					fileNameAttributeValues[i] = attribValue;
					string valueString = null;
					try
					{
						// A value that cannot be read as a string leaves a null entry, and that
						// tag is then left out of the name, though its attribute is kept.
						McsIDataAttributeValue value = attribValue.Value;
						if (value != null)
						{
							valueString = McsDAIUtil.GetStringRepresentationOfValue(value);
						}
					}
					catch (Exception)
					{
						//VR may not allow to retrieve the value or value may be unavailable
					}
					nameValues[i] = valueString;
				}
			}
			// Push keys are boxed ints and store keys are strings; Hashtable lookup matches boxed
			// ints by value.
			bool hasInteger = parentKey is int;
			while ((hasInteger && ((int) parentKey) != 0) || (!hasInteger && (!((string)parentKey).Equals(""))))
			{
				ArrayList dataKeys = (ArrayList) fileNameMap[parentKey];
				int dataKeyCount = dataKeys.Count;
				if (dataKeyCount > 0)
				{
					// The parent key is advanced before the attributes are read, and the next loop
					// test uses this new key.
					parentKey = dataKeys[0];
					for (int j = 1; j < dataKeyCount; j++)
					{
						McsIDataAttribute attrib = (McsIDataAttribute) dataKeys[j];
						int tag = (int) attrib.Tag;
						int nameTagIndex = -1;
						for (int i = 0; i < nameTags.Length; i++)
						{
							if (nameTags[i] == tag)
							{
								nameTagIndex = i;
								break;
							}
						}
						// Attributes whose tag is not in the current name tags are skipped, for
						// example after the name tags are reconfigured.
						if (nameTagIndex != -1)
						{
							fileNameAttributeValues[nameTagIndex] = attrib;
							string valueString = null;
							try
							{
								McsIDataAttributeValue value = attrib.Value;
								if (value != null)
								{
									valueString = McsDAIUtil.GetStringRepresentationOfValue(value);
								}
							}
							catch (Exception)
							{
								//VR may not allow to retrieve the value or value may be unavailable
							}
							nameValues[nameTagIndex] = valueString;
						}
					}
				}
			}
		} // PopulateNameValues()


		/// <summary>
		/// Returns the child as it is when it is already hierarchical with this same parent
		/// reference. Otherwise it builds new hierarchical parent and child objects of the same
		/// types, adds the original attributes to them and links the child to the new parent. The
		/// originals are left unlinked.
		/// </summary>
		private McsIDataObject SetParentChildHierarchy(McsIDataObject parent, McsIDataObject child)
		{
			if (child is McsIHierarchicalDataObject && ((McsIHierarchicalDataObject)child).Parent == parent)
			{
				return child;
			}
			McsIDataObject hierarchicalParent = McsDataItemsFactoryUtil.CreateIHierarchicalDataObject(contextBroker);
			hierarchicalParent.Init(parent.Type);
			McsIDataObjectModify hierarchicalParentModifier = (McsIDataObjectModify)hierarchicalParent;
			IList parentAttribs = parent.Attributes;
			if (parentAttribs != null)
			{
				for (int i = 0; i < parentAttribs.Count; i++)
				{
					hierarchicalParentModifier.AddAttribute((McsIDataAttribute)parentAttribs[i]);
				}
			}

			McsIDataObject modifiedChild = McsDataItemsFactoryUtil.CreateIHierarchicalDataObject(contextBroker);
			modifiedChild.Init(child.Type);
			McsIDataObjectModify modifiedChildModifier = (McsIDataObjectModify) modifiedChild;
			IList childAttribs = child.Attributes;
			if (childAttribs != null)
			{
				for (int i = 0; i < childAttribs.Count; i++)
				{
					modifiedChildModifier.AddAttribute((McsIDataAttribute)childAttribs[i]);
				}
			}
			McsIHierarchicalDataObjectModify modifiedChild2 = (McsIHierarchicalDataObjectModify) modifiedChild;
			modifiedChild2.Parent = (McsIHierarchicalDataObject) hierarchicalParent;
			return modifiedChild;
		} // SetParentChildHierarchy()


		/// <summary>
		/// Uses the persistent ROID when there is one. Otherwise it joins the type with the string
		/// values of the dictionary key tags present, with no separator, so two objects with equal
		/// key values share an entry in fileNameMap.
		/// </summary>
		private string GetIdentifier(McsIDataObject dataObject)
		{
			string objectIdentifier = null;
			if (dataObject is McsIPersistentDataObject)
			{
				objectIdentifier = ((McsIPersistentDataObject) dataObject).ROID;
			}
			if (objectIdentifier == null)
			{
				StringBuilder idBuilder = new StringBuilder();
				idBuilder.Append(dataObject.Type);
				uint[] idTags = McsDAIDictionaryUtil.GetKeyTags(null, dataObject.Type);
				for (int i = 0; i < idTags.Length; i++)
				{
					if (dataObject.HasAttribute(idTags[i]))
					{
						McsIDataAttributeValue attrVal = dataObject.GetAttributeValue(idTags[i]);
						if (attrVal != null)
						{
							string attrValStr = McsDAIUtil.GetStringRepresentationOfValue(attrVal);
							idBuilder.Append(attrValStr);
						}
					}
				}
				objectIdentifier = idBuilder.ToString();
			}
			return objectIdentifier;
		} // GetIdentifier()


		/// <summary>
		/// Attaches the compression value as a context object when there is one and the object
		/// supports it, then writes through the connection. An IOException is logged and rethrown
		/// as FailException, with patient data anonymized in the message.
		/// </summary>
		protected internal virtual void WriteToConnection(string fileName, McsIDataObject dataObject)
		{
			if (dataObject != null && dataObject is Public.Interfaces.Miscellaneous.IContextAccess && compressionRatio > 0)
			{
				((Public.Interfaces.Miscellaneous.IContextAccess) dataObject).set_ContextObject(compressionFactorTag, Convert.ToString(compressionRatio));
			}

			try
			{
				((McsIDataObjectURLOutput)accessConnection).WriteDataObject(fileName, null, dataObject);
			}
			catch (IOException e)
			{
				string msg = "Failed to write filename '" + McsPatientAnonymization.AnonymizePatientInfoForDeployment(fileName) + "': " + McsPatientAnonymization.AnonymizePatientInfoForDeployment(e.Message);
				McsLog.LogUserRecoverableError(LogEvent.multiformatWrite, msg, e);
				throw new Public.Exceptions.FailException(msg, e);
			}
		} // WriteToConnection()

		#region Image Scaling Code
		/// <summary>
		/// Copies the image, builds an image-specific presentation state for the copy, and runs it
		/// through the image processor with an 8-bit unsigned codec setup; the original object is
		/// not changed here.
		/// </summary>
		private McsIDataObject GetScaledImage(McsIDataObject imageDataObject)
		{
			if (imageDataObject == null)
			{
				return imageDataObject;
			}
			McsIDataObject copyImageDataObject = McsDataItemsFactoryUtil.CopyDataObject(imageDataObject, null, null);
			
			McsIPresentationStateUtilities statePres = (McsIPresentationStateUtilities) contextBroker.CreateInstance("IPresentationStateUtilities");
			McsIDataObject PresentationStateObject = null;
			statePres.CreateImageSpecificPresentationState(copyImageDataObject, null, out PresentationStateObject);

			McsIImageProcessor imageProcessor = (McsIImageProcessor) contextBroker.CreateInstance("IImageProcessor");
			McsICodecControl codecControl = (McsICodecControl) contextBroker.CreateInstance("ICodecControl");
			// 8 bits allocated and stored with high bit 7 give unsigned values from 0 to 255.
			codecControl.BitsAllocated = 8;
			codecControl.BitsStored = 8;
			codecControl.HighBit = 7;
			codecControl.PixelAspectRatio = 1.0;
			codecControl.SignedPixels = false;

			imageProcessor.Init(copyImageDataObject, PresentationStateObject, codecControl.DataObject);

			return imageProcessor.Image;
		}
		#endregion


		/// <summary>
		/// Called once from Init; a requested file name in either source turns off the
		/// document-name fallback in HandleOneObject.
		/// </summary>
		private void ParameterValues(McsIDataObject configurationData, McsIDataObject performerInParamsData)
		{
			this.compressionRatio = GetUInt16(configurationData, performerInParamsData, compressionFactorTag);
			outputfileName = GetString(configurationData, performerInParamsData, fileNameTag);
			if (outputfileName != null)
			{
				fileNameSpecified = true;
			}
		} // ParameterValues()


		/// <summary>
		/// The input parameters win whenever they carry the tag; otherwise the configuration is
		/// searched, and it may also lack the tag.
		/// </summary>
		private string GetString(McsIDataObject configurationData, McsIDataObject performerInParamsData, uint tag)
		{
			McsIDataObject searchObject = configurationData;
			if (performerInParamsData != null && performerInParamsData.HasAttribute(tag))
			{
				searchObject = performerInParamsData;
			}
			return McsDAIUtil.GetStringValue(searchObject, tag);
		} // GetString()


		/// <summary>
		/// Same source choice as GetString, for 16-bit values, which are widened into the int
		/// compression field.
		/// </summary>
		private ushort GetUInt16(McsIDataObject configurationData, McsIDataObject performerInParamsData,uint tag)
		{
			McsIDataObject searchObject = configurationData;
			if (performerInParamsData != null && performerInParamsData.HasAttribute(tag))
			{
				searchObject = performerInParamsData;
			}
			return McsDAIUtil.GetUInt16Value(searchObject, tag);
		} // GetUInt16()
	}
} // namespace
