namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	using System;
	using System.Collections;
	using System.Text;
	using Zentevik.EvvaVex.Private.Base.Utilities.Config;
	using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
	using Zentevik.EvvaVex.Public.Exceptions;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

	/// <summary>
	/// Maps a SOP Class UID to a DICOMDIR record type and, for PRIVATE records, to a private record
	/// UID. Entries are indexed by SOPClassIndex, DIRTypeIndex and PrivateUIDIndex.
	/// </summary>
	public sealed class DICOMDIRRecordTypes
	{
		public const int SOPClassIndex = 0;
		public const int DIRTypeIndex = 1;
		public const int PrivateUIDIndex = 2;

		private const uint TagMoreRecordTypes = 805376126u;
		private const uint TagRecordType = 805376083u;
		private const uint TagRefSOPClassUID = 805376072u;
		private const uint TagPrivateRecordUID = 267314u;

		#region DicomDirTypes
		/// <summary>
		/// Default table. Each entry is {SOP class UID, record type, private record UID}, and the
		/// private UID is non-null only for PRIVATE. LoadMoreDefinitions may replace or extend it.
		/// </summary>
		private String[][] dicomDirTypes =
				{
						new String[] {"1.2.840.10008.5.1.4.1.1.11.1","PRESENTATION",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.2","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.4","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.4.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.12.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.12.2","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.7", "IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.20","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.6.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.3.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.5","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.6","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.3","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.128","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.1.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.1.1.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.1.2","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.1.2.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.88.11","SR DOCUMENT",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.88.22","SR DOCUMENT",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.88.33","SR DOCUMENT",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.88.59","KEY OBJECT DOC",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.1.1","WAVEFORM",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.1.2","WAVEFORM",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.1.3","WAVEFORM",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.2.1","WAVEFORM",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.3.1","WAVEFORM",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.9.4.1","WAVEFORM",null},
						new String[] {"1.3.46.670589.2.3.1.1","PRIVATE","1.3.46.670589.2.3.1.1.9"},
						new String[] {"1.3.46.670589.2.2.1.1","PRIVATE","1.3.46.670589.2.2.1.1.9"},
						new String[] {"1.3.46.670589.2.8.1.1","PRIVATE","1.3.46.670589.18.3.1.1"},
						new String[] {"1.3.46.670589.2.11.1.1","PRIVATE","1.3.46.670589.18.4.1.1"},
						new String[] {"1.2.840.10008.5.1.4.1.1.66","RAW DATA",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.104.1","ENCAP DOC",null},
					
						new String[] {"1.2.840.10008.5.1.4.1.1.2.1","IMAGE",null}, //CT enhanced image storage
						new String[] {"1.2.840.10008.5.1.4.1.1.7.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.7.2","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.7.3","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.7.4","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.481.4","RT TREAT RECORD",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.481.2","RT DOSE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.481.1","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.481.5","RT PLAN",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.481.3","RT STRUCTURE SET",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.66.4","IMAGE",null},
						new String[] {"1.2.840.10008.5.1.4.1.1.4.2","SPECTROSCOPY",null}, //MR Spectroscopy Storage
						new String[] {"1.2.840.10008.5.1.4.1.1.12.1.1", "IMAGE",null},	//Enhanced XA Image Storage
						new String[] {"1.2.840.10008.5.1.4.1.1.13.1.1", "IMAGE",null},	//X-Ray 3D Angiographic Image Storage
						new String[] {"1.2.840.10008.5.1.4.1.1.12.2.1", "IMAGE",null},	//Enhanced XRF Image Storage
						new String[] {"1.2.840.10008.5.1.4.1.1.66.1","REGISTRATION",null}	//Spatial Registration Storage. Support for this object is implemented to prevent that patient data cannot be imported because the Raw storage composite do not contain the dataset that matches with the image header. It is unclear what information is required to read the registration allow us to read the image instance.

					};

		private void Failure(String error)
		{
			Log.LogUserRecoverableError(LogEvent.dicomdir, error);
			throw new FailException(error);
		}

		/// <exception cref="ArgumentOutOfRangeException">If the ConfigurationData is in an incorrect format</exception>
		public void LoadMoreDefinitions(IDataObject dicomdirDefinition)
		{
			// Parse the more type definitions
			if (dicomdirDefinition == null)
			{
				// A null definition keeps the defaults unchanged.
				return;
			}

			IDataObjectArray array = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(dicomdirDefinition, TagMoreRecordTypes, false);
			int nroftypes = 0;
			if (array != null)
			{
				nroftypes = array.NrOfElements;
			}

			ArrayList mergedTypes = new ArrayList(dicomDirTypes.Length);
			for (int i = 0; i < dicomDirTypes.Length; i++)
			{
				mergedTypes.Add(dicomDirTypes[i]);
			}
			IDataObject[] dataObjects = null;
			if (nroftypes > 0)
			{
				dataObjects = new IDataObject[nroftypes];
				// GetElementsRange takes an inclusive end index, so it is given nroftypes - 1.
				dataObjects = array.GetElementsRange(0, nroftypes - 1);
			}
			for (int i = 0; i < nroftypes; i++)
			{

				// Loop through all more sop class UID
				IDataObject single = dataObjects[i];

				String recordtype = ConfigUtil.GetConfigStringValue(single, TagRecordType, false);
				String sopclassuid = ConfigUtil.GetConfigStringValue(single, TagRefSOPClassUID, false);
				String privateUID = ConfigUtil.GetConfigStringValue(single, TagPrivateRecordUID, false);

				// Entries that lack a record type or a SOP class are ignored without any message.
				if (sopclassuid != null && recordtype != null)
				{
					recordtype = recordtype.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

					// A PRIVATE entry requires a private UID and any other type forbids one.
					// Failure throws, so one bad entry aborts the whole merge and the table stays
					// unchanged.
					if (recordtype.Equals("PRIVATE") && privateUID == null)
					{
						this.Failure("DICOMDirDefinition for PRIVATE " + sopclassuid + " does not contain a privateRecordUID");
					}
					else if (!recordtype.Equals("PRIVATE") && privateUID != null)
					{
						this.Failure("DICOMDirDefinition for " + recordtype + " (non-PRIVATE) " + sopclassuid + " illegally contains a privateRecordUID");
					}

					for (int j = 0; j < mergedTypes.Count; j++)
					{
						// Loop through default types, replace them if present
						String[] compare = (String[])mergedTypes[j];
						// A configured entry replaces the default for the same UID, and only the
						// first match is removed. It is then appended at the end, so the ordering
						// changes.
						if (compare[0].Equals(sopclassuid))
						{
							mergedTypes.RemoveAt(j);
							break;	// For each default type only 1 replacement can be present, so search is ended
						}
					}
					String[] newTypes = new String[] { sopclassuid, recordtype, privateUID };

					// Add sopclassUID and recordtype to default.
					mergedTypes.Add(newTypes);
				}
			}

			// Create from default dicom sop class uid's --> recordtype and the more sopclassuid-->recordtype the all uid-->recordtype mapping
			dicomDirTypes = new String[mergedTypes.Count][];
			mergedTypes.CopyTo(dicomDirTypes);
			if (LogEvent.dicomdir.isOn)
			{
				Log.LogInfo(LogEvent.dicomdir, this.ToString());
			}
		}
		#endregion
		#region public ... GetDicomDirRecordInfo()

		/// <summary>
		/// A one-entry cache that pays off when the same SOP class is looked up several times in a
		/// row. It starts as "", so the first lookup always searches the table.
		/// </summary>
		private String cacheKey = "";
		private String[] cacheValue;

		public String[] GetDicomDirRecordInfo(String SOPClass)
		{

			// The details on the alternatibes considered
			// (Imagine sending thousands of images...)
			// ---- --- --- --- (alternatibes) --- --- --- ----
			// 1. Hashtable for DICOMDIR types                        Rejected of performance reasons
			// 5. The DICOMDIRRecordTypes is consulted thrice for     SELECTED: Are simple cache
			// inserting a composite in the DICOMDIR. This caching    perhaps not the best but done by now
			// reduces the search time to about 30%.
			// ---- --- --- --- --- --- --- --- --- --- --- ----

			// Caching retrieval of the DICOMDirRecords
			if (this.cacheKey.Equals(SOPClass))
			{
				return this.cacheValue;
			}

			// Counting time in + out loops saves a small fraction.
			int length = this.dicomDirTypes.Length;
			for (int index = 0; index < length; index++)
			{
				if (this.dicomDirTypes[index][0].Equals(SOPClass))
				{
					this.cacheKey = SOPClass;
					this.cacheValue = this.dicomDirTypes[index];
					return this.cacheValue;
				}
			}

			// Unknown classes return null, and a miss is never cached.
			return null;
		}
		#endregion
		#region override public String  ToString()
		public override String ToString()
		{
			StringBuilder result = new StringBuilder("Info on DICOMDIR Record Types:");
			for (int index = 0; index < dicomDirTypes.Length; index++)
			{
				String[] rec = dicomDirTypes[index];
				// One line per mapping, in the form "uid --> TYPE", followed by the private UID
				// when there is one.
				result.Append(SystemConstants.eol).Append("  ").Append(rec[0]).Append(" --> ").Append(rec[1]);
				String privateUID = rec[2];
				if (privateUID != null)
				{
					result.Append(" (privateRecordUID ").Append(privateUID).Append(")");
				}

			}

			return result.ToString();
		}
		#endregion
	}
}
