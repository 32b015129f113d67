/*
 * Media variant of the DICOM data object, whose three factory overrides each return a new
 * media-type object, so objects made through these factories stay media-specific.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	public class DICOMMediaDataObject : DICOMDataObject
	{
		public DICOMMediaDataObject()
		{
		}
		
		public override IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMMediaPersistentDataObject();
		}
		
		public override IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMMediaHierarchicalDataObject();
		}
		
		/// <summary>
		/// Builds a fresh instance through the parameterless constructor, and nothing from this
		/// object is passed to it.
		/// </summary>
		public override IDataObject CreateIDataObject()
		{
			return new DICOMMediaDataObject();
		}
	}
}
