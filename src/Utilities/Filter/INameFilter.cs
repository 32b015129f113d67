namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.Filter
{
	/// <summary>
	/// A filter that lists the repository files matching its patterns.
	/// </summary>
	public interface INameFilter
	{
		/// <summary>The names of the matching files.</summary>
		string[] List();
	}
}
