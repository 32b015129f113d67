using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
	/// The DataObject of a file used and filled by the DataObjectManager for access on the DICOM media.
	/// </summary>
	public class DICOMMediaPersistentDataObject : DICOMHierarchicalDataObject, IPersistentDataObject
	{
		#region Member variables
		/// <summary>
		/// Our data repository.
		/// </summary>
		private IDataRepository dataRepository;

		/// <summary>
		/// The ROID value which we are.
		/// </summary>
		private string dataROID;

		/// <summary>
		/// ROID of the parent.
		/// </summary>
		private string parentROID;
		#endregion Member variables

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DICOMMediaPersistentDataObject()
		{
		}
		#endregion Constructors

		#region Percist DataObject creation methods
		/// <summary>
		/// Create and return a DICOMMediaPersistentDataObject.
		/// </summary>
		/// <returns>Returns an IPersistentDataObject.</returns>
		public override IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMMediaPersistentDataObject();
		}

		/// <summary>
		/// Create and return a DICOMMediaHierarchicalDataObject.
		/// </summary>
		/// <returns>Returns an IHierarchicalDataObject.</returns>
		public override IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMMediaHierarchicalDataObject();
		}

		/// <summary>
		/// Create and return a DICOMMediaDataObject.
		/// </summary>
		/// <returns>Returns an IDataObject.</returns>
		public override IDataObject CreateIDataObject()
		{
			return new DICOMMediaDataObject();
		}
		#endregion Percist DataObject creation methods

		#region Init methods
		/// <summary>
		/// Initializes data access object.
		/// </summary>
		/// <param name="dataObjectType">Type of the data object.</param>
		/// <param name="dataDictionary">Data dictionary.</param>
		/// <param name="repository">Data repository.</param>
		/// <param name="roid">ROID of the object.</param>
		public virtual void Init(string dataObjectType, IDataDictionary dataDictionary,
							IDataRepository repository, string roid)
		{
			// Never call this Init when inheriting from this class.
			// Call the Init from inside your derived class!
			((IPkgDataObject)this).Init(dataObjectType, dataDictionary);
			this.dataRepository = repository;
			this.dataROID = roid;
		}
		#endregion Init methods

		#region IPersistentDataObject members
		/// <summary>
		/// Gets the object ROID.
		/// </summary>
		public virtual string ROID
		{
			get
			{
				return dataROID;
			}
		}

		/// <summary>
		/// Loads hard disk data object.
		/// </summary>
		public virtual void Load()
		{
		}

		/// <summary>
		/// Forces a load from the hard disk. Used to make sure the custom data is reloaded with the standard data.
		/// </summary>
		public virtual void ForceLoad()
		{
			throw new FailException("Method 'forceLoad' not supported yet.");
		}

		/// <summary>
		/// Saves hard disk data object.
		/// </summary>
		public virtual void Save()
		{
			throw new FailException("Method 'save' not supported yet.");
		}

		/// <summary>
		/// Parents the ROID.
		/// </summary>
		public virtual string ParentROID
		{
			get
			{
				// The parent ROID is cached on first read, so a later change of parent is not
				// reflected.
				if ((parentROID == null) && (parent != null))
				{
					parentROID = ((IPersistentDataObject)parent).ROID;
				}
				return parentROID;
			}
		}

		/// <summary>
		/// Gets the data repository.
		/// </summary>
		internal virtual IDataRepository Repository
		{
			get
			{
				return dataRepository;
			}
		}
		#endregion IPersistentDataObject members

		#region Internal methods
		/// <summary>
		/// ROIDValue string.
		/// </summary>
		/// <returns>the debug string.</returns>
		public override string ToString ()
		{
			// Unlike the hierarchical node, this debug string leaves out the base description and
			// shows only the ROID.
			string roidStr = (dataROID != null ? "ROIDValue=\"" + dataROID + "\"" : "ROIDValue=null");

			return roidStr;
		}
		#endregion Internal methods
	}
}
