using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel
{
	/// <summary>
	/// A key record of an ACR-NEMA MOD directory: the connection it was read from and the address
	/// ("position:length") of the directory or object below it.
	/// </summary>
	public interface IACRNEMADataObject
	{
		IACRNEMAConnection MODConnection { set; }

		string Descendant { get; set; }
	}
}
