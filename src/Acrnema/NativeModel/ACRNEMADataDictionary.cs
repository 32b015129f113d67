using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel
{
	/// <summary>
	/// Implementation of the Dictionary for ACRNEMA data access models
	/// </summary>
	public class ACRNEMADataDictionary : DataDictionary
	{
		/// <summary>
		/// Adds no behaviour; all lookups come from DataDictionary.
		/// </summary>
		public ACRNEMADataDictionary()
		{
		}
	}
}
