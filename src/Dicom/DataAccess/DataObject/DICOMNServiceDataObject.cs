/*
 * Adds SOP Class and SOP Instance UIDs, stored as plain settable strings, to a DICOMDataObject.
 * Everything else comes from the base class.
 */
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMNServiceDataObject : DICOMDataObject, IDICOMNServiceDataObject
	{


		/// <summary>
		/// No check is made on the UID text; any string, including null, is stored as given.
		/// </summary>
		private string sopClassUID;
		public virtual string SOPClassUID
		{
			get
			{
				return sopClassUID;
			}
			set
			{
				sopClassUID = value;
			}
		}
		
		private string sopInstanceUID;
		public virtual string SOPInstanceUID
		{
			get
			{
				return sopInstanceUID;
			}
			set
			{
				sopInstanceUID = value;
			}
		}
		

		#region Constructors and Finalizers

		public DICOMNServiceDataObject()
		{
		}

		#endregion
	}
}
