using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access
{
	/// <summary>
	/// Reads one ACR-NEMA object of a MOD volume by its address.
	/// </summary>
	public interface IMODDataObjectURLInput
	{
		/// <summary>
		/// Decodes the object at roid ("position:length") into dataObject.
		/// </summary>
		void ReadDataObject(string roid, IDataObjectModify dataObject);
	}
}
