/*
 * Overrides the data attribute's two factory methods so that each call returns a new
 * media-specific persistent or hierarchical data object.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	public class DICOMMediaDataAttribute : DICOMDataAttribute
	{
		/// <summary>
		/// Each call builds a fresh instance, so nothing is cached or shared between callers.
		/// </summary>
		public override IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMMediaPersistentDataObject();
		}
		
		public override IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMMediaHierarchicalDataObject();
		}
	}
}
