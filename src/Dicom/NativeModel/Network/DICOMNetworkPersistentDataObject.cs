/*
 * Network data object that carries a repository object ID (ROID) string alongside the hierarchical
 * DICOM data it inherits. Both Init overloads run the base initialisation and then store the ROID.
 * ParentROID copies the parent's ROID the first time it is read and keeps it. RefObjectROID is
 * rebuilt on every read from the object's type and its ROID, and it needs the object to be
 * initialised first.
 */
using System;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary> DICOMNetworkPersistentDataObject class</summary>
	public class DICOMNetworkPersistentDataObject : DICOMNetworkHierarchicalDataObject, IPersistentDataObject, IPersistentDataObjectInit, IRefObjectROID
	{
		/// <summary>
		/// Stays null until an Init overload or the ROID setter assigns it.
		/// </summary>
		private string dataRoid = null;
		/// <summary>
		/// Cache for ParentROID: once it is non-null it is never recomputed, even if the parent
		/// changes later.
		/// </summary>
		private string parentROID = null;
		private string referencedObjectROID = null;
        
		/// <inheritdoc cref="DataObject"/>
		public DICOMNetworkPersistentDataObject() : base()
		{}
        
		/// <inheritdoc cref="DataObject"/>
		public override IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMNetworkPersistentDataObject();
		}

		/// <inheritdoc cref="DataObject"/>
		public override IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			// Only CreateIPersistentDataObject yields this persistent class; the hierarchical and
			// plain factories return the non-persistent network type.
			return new DICOMNetworkHierarchicalDataObject();
		}
        
		/// <inheritdoc cref="DataObject"/>
		public override IDataObject CreateIDataObject()
		{
			return new DICOMNetworkHierarchicalDataObject();
		}

		/// <inheritdoc cref="IPersistentDataObjectInit"/>
		public virtual void Init(string dataObjectType, string roid)
		{
			// Base Init runs first, so if it throws, the ROID is not stored.
			Init(dataObjectType);
			dataRoid = roid;
		}

		/// <inheritdoc cref="IPersistentDataObjectInit"/>
		virtual public void Init(string dataObjectType, 
			IDataDictionary dataDictionary, 
			string roid)
		{
			Init(dataObjectType, dataDictionary);
			dataRoid = roid;
		}

		/// <summary>Get/Set ROID</summary>
		virtual public string ROID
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

		/// <inheritdoc cref="IPersistentDataObject"/>
		virtual public void Load()
		{
			throw new Exception("Method is not implemented yet.");
		}

		/// <inheritdoc cref="IPersistentDataObject"/>
		virtual public void ForceLoad()
		{
			throw new Exception("Method is not implemented yet.");
		}

		/// <inheritdoc cref="IPersistentDataObject"/>
		virtual public void Save()
		{
			throw new Exception("Method is not implemented yet.");
		}

		/// <summary>The ROID of the parent</summary>
		///	<returns>Returns the parent's ROID</returns>
		virtual public string ParentROID
		{
			get
			{
				if (parentROID == null && parent != null)
				{
					// The parent must implement IPersistentDataObject; otherwise this cast throws
					// InvalidCastException.
					parentROID = ((IPersistentDataObject)parent).ROID;	
				}
				return parentROID;
			}
		}
        
		/// <summary>
		/// Get the next reference image to display
		/// </summary>
		virtual public string RefObjectROID
		{
			get
			{
				if(!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				// Checked on every read. For an image-kind object with ROID "X", the result is the
				// fixed prefix followed by "X". Any other type gives null.
				if (IsKindOfType("IMAGE"))
				{					
					referencedObjectROID = "<ref>"+ROID;		
				}
				else
				{
					referencedObjectROID = null;	
				}				
				return referencedObjectROID;
			}
		}
	}    
}
