using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel
{
	/// <summary>
	/// Factory class for ACRNEMA-related data dictionary.
	/// </summary>
	public class ACRNEMADataDictionaryFactory : IGetDataDictionary
	{
		# region constructor
		/// <summary>
		/// Loads the shared dictionary once per process with double-checked locking on the type.
		/// The outer check skips the lock once loading has succeeded.
		/// </summary>
		public ACRNEMADataDictionaryFactory()
		{
			if (!initialized)
			{
				lock (typeof(ACRNEMADataDictionaryFactory))
				{
					// Checked again under the lock so that two threads racing past the outer check
					// do not both load the dictionary.
					if (!initialized)
					{
						try
						{
							acrnemaDictionary = DataDictionaryFactory.CreateDataDictionary(null, indexfile, InfoModelResourceLocator.assembly);
							// Set only after a successful load, so a failed attempt is retried by
							// the next constructor call.
							initialized		= true;
						}
						catch (System.Exception e)
						{
							// A failure is logged and not rethrown; acrnemaDictionary then stays
							// null and the Id properties below would throw NullReferenceException.
							Log.LogWarning(LogEvent.datadictionary, "Error in creating ACRNEMADataDictionary Factory, Caught exception: " + e.GetType().FullName, e);
						}
					}
				}
			}
		}
		#endregion

		#region override
		/// <summary>
		/// This returns the ACRNEMA Data Dictionary version as per the ACRNEMA/NEMA Standards Dictionary
		/// </summary>
		public virtual string DataDictionaryIdVersion
		{
			// Reads from the static dictionary shared by all factory instances.
			get { return acrnemaDictionary.DataDictionaryIdVersion; }
		}

		/// <summary>
		/// This returns the ACRNEMA Data Dictionary Issuer as per the ACRNEMA/NEMA Standards Dictionary
		/// </summary>
		public virtual string DataDictionaryIdIssuer
		{
			get { return acrnemaDictionary.DataDictionaryIdIssuer; }
		}

		/// <summary>
		/// This returns the ACRNEMA Data Dictionary Modality as per the ACRNEMA/NEMA Standards Dictionary
		/// </summary>
		public virtual string DataDictionaryIdModality
		{
			get { return acrnemaDictionary.DataDictionaryIdModality; }
		}

		/// <summary>
		/// Returns an <br>IDataDictionary</br>, an interface for looking up attributes in a dictionary.<br></br><br></br>
		/// If the dictionary was loaded, it is an instance of <br>DataDictionary</br>.  
		/// By clients of the Information Model, the <br>DataDictionary</br> is accessed only as an <br>IDataDictionary</br>.
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			// Null if loading has never succeeded.
			get { return acrnemaDictionary; }
		}
		#endregion

		#region private declaration
		/// <summary>
		/// Resource path inside InfoModelResourceLocator.assembly rather than a file on disk.
		/// </summary>
		private const string							indexfile			= "InformationModels/Acrnema/ACRNEMADataDictionaryIndex.apf";
		private static IDataDictionary					acrnemaDictionary;
		/// <summary>
		/// Static, so the loaded state is shared by all instances. It is not volatile, so the lock
		/// supplies the ordering for the inner check.
		/// </summary>
		private static bool								initialized;
		#endregion
	}
}
