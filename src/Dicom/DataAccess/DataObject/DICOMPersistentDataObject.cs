/*
 * Adds persistence identifiers to a hierarchical data object. Its own ROID is set through the Init
 * overloads or the property. The parent's ROID is read from the parent object on first use and
 * kept.
 */
using System;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMPersistentDataObject : DICOMHierarchicalDataObject, IPersistentDataObject, IPersistentDataObjectInit
	{
		private string dataRoid;

		private string parentROID;

		/// <summary>
		/// The base Init runs first, and the ROID is stored only once it returns.
		/// </summary>
		public virtual void Init(string dataObjectType, string roid)
		{
			Init(dataObjectType);
			dataRoid = roid;
		}

		public virtual void Init(string dataObjectType, IDataDictionary dataDictionary, string roid)
		{
			Init(dataObjectType, dataDictionary);
			dataRoid = roid;
		}


		#region IPersistentDataObject Members

		public virtual string ROID
		{
			get
			{
				return dataRoid;
			}
			set
			{
				dataRoid = value;
			}
		}

		public virtual void Load()
		{
			throw new Exception("Method is not implemented yet.");
		}

		public virtual void ForceLoad()
		{
			throw new Exception("Method is not implemented yet.");
		}

		public virtual void Save()
		{
			throw new Exception("Method is not implemented yet.");
		}

		public virtual string ParentROID
		{
			get
			{
				// The parent's ROID is cached once found. While the parent is missing or its ROID
				// is null, it is looked up again on every read.
				if (parentROID == null)
				{
					// NOTE: local call parent.ROID for optimization
					if (parent != null)
					{
						// The parent must implement IPersistentDataObject; otherwise the cast
						// throws InvalidCastException.
						parentROID = ((IPersistentDataObject) parent).ROID;
					}
				}
				return parentROID;
			}
		}

		#endregion
	}
}
