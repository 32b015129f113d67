using System;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
	/// The DataObject of a directory used and filled by the DataObjectManager for access on the DICOM media.
	/// </summary>
	public class DICOMMediaHierarchicalDataObject : DICOMHierarchicalDataObject, IDICOMMediaHierarchicalDataObject,
		IRefObjectROID, IPersistentDataObject, IHierarchicalParent, INavigableHierarchy, IOffsetAdjustment
	{
		#region Member variables

		/// <summary>
		/// The ROID value of this object.
		/// </summary>
		private string dataROID;

		/// <summary>
		/// ROID of the parent.
		/// </summary>
		private string parentROID;

		/// <summary>
		/// The referenced object ROID.
		/// </summary>
		private string referencedObjectROID;

		/// <summary>
		/// The original directory record data object.
		/// </summary>
		private IDataObject correspondingDirRecord;

		/// <summary>
		/// The container for the corresponding MRDR.
		/// </summary>
		private IDICOMDirectoryRecordContainer mrdrRecordContainerObject;

		/// <summary>
		/// The lazily filled children collection.
		/// </summary>
		private DICOMMediaLazyOrderedCollection lazyChildren;

		/// <summary>
		/// Data object manager.
		/// </summary>
		private IDICOMMediaDataObjectManager dataObjectManager;

		/// <summary>
		/// Index of the next record for navigation.
		/// </summary>
		private int nextRecordIndex;

		/// <summary>
		/// Data dictionary.
		/// </summary>
		private IDataDictionary dataDictionary;

		/// <summary>
		/// Lock for read/write access.
		/// </summary>
		private object readWriteLock;

		/// <summary>
		/// Index in added object collection.
		/// </summary>
		private int correspondingAddIndex = -1;

		#endregion Member variables

		#region Constructors

		/// <summary>
		/// Contructor that initializes the children for the object. Creates a LazyOrderedCollection for the children.
		/// </summary>
		public DICOMMediaHierarchicalDataObject()
			: base (null)
		{
			// The collection keeps a reference to this object as its parent, so it is created
			// before Init runs; its lock and manager are only set later by Init and the
			// DataObjectManager setter.
			this.lazyChildren = new DICOMMediaLazyOrderedCollection(this);
			children = lazyChildren;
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
		/// <param name="dataDict">Data dictionary.</param>
		/// <param name="roid">ROID of the object.</param>
		/// <param name="refRoid">Ref file ROID of the object.</param>
		/// <param name="keepAllChildrenInMemory">Keep the children in memory.</param>
		/// <param name="readWriteLockObject">Object lock to use for read and write serialization.</param>
		public virtual void Init(string dataObjectType, IDataDictionary dataDict,
							string roid, string refRoid, bool keepAllChildrenInMemory, object readWriteLockObject)
		{
			// Never call this Init when inheriting from this class.
			// Call the Init from inside your derived class!
			base.Init(dataObjectType, dataDict);
			this.dataROID = roid;
			this.referencedObjectROID = refRoid;
			this.dataDictionary = dataDict;

			// Every child built by ConvertChild passes false here, so only objects initialised
			// directly with true keep their parsed children in memory.
			lazyChildren.AllObjectsInMemory = keepAllChildrenInMemory;

			// The same lock object is shared with the children collection so that reads of offsets
			// and records through either are serialised on one monitor.
			this.readWriteLock = readWriteLockObject;
			this.lazyChildren.ReadWriteLock = readWriteLock;
		}

		#endregion Init methods

		#region Functions

		/// <summary>
		/// Updates the Reference ROID.
		/// </summary>
		/// <param name="refRoid">The reference ROID.</param>
		internal void UpdateRefROID(string refRoid)
		{
			this.referencedObjectROID = refRoid;
		}

		#endregion Functions

		#region Properties

		/// <summary>
		/// Gets and sets the DataObject containing the original DirectoryRecord data object.
		/// </summary>
		public virtual IDataObject DirectoryRecord
		{
			get
			{
				if (! this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				return this.correspondingDirRecord;
			}

			set
			{
				if (! this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				this.correspondingDirRecord = value;
			}
		}

		/// <summary>
		/// Offset of the directory record in the stream.
		/// </summary>
		public virtual int DirectoryRecordOffset
		{
			get
			{
				// Returns -1 when no directory record is attached, which also holds before
				// initialisation because this getter skips the initialised check.
				return ((correspondingDirRecord != null) ? ((DICOMDataObject)correspondingDirRecord).OffsetInStream : -1);
			}

			set
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				// Without a directory record there is no stream position to move, so the new
				// offset is silently dropped.
				if (correspondingDirRecord != null)
				{
					((DICOMDataObject)correspondingDirRecord).OffsetInStream = value;
				}
			}
		}

		/// <summary>
		/// Index in added object collection.
		/// </summary>
		public virtual int AddIndex
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				return this.correspondingAddIndex;
			}

			set
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				this.correspondingAddIndex = value;
			}
		}

		/// <summary>
		/// Gets and sets the <see cref="IDICOMDirectoryRecordContainer"/>for the corresponding MRDR.
		/// </summary>
		public virtual IDICOMDirectoryRecordContainer MrdrRecordContainer
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				return this.mrdrRecordContainerObject;
			}

			set
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				this.mrdrRecordContainerObject = value;
			}
		}

		/// <summary>
		/// Sets the object data object manager.
		/// </summary>
		public virtual IDICOMMediaDataObjectManager DataObjectManager
		{
			set
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				this.dataObjectManager = value;
				this.lazyChildren.DataObjectManager = value;
			}
		}

		/// <summary>
		/// Gets the referenced object ROID.
		/// </summary>
		public virtual string RefObjectROID
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				return this.referencedObjectROID;
			}
		}

		#endregion Properties

		#region IPersistentDataObject members

		/// <summary>
		/// Gets and sets the object ROID.
		/// </summary>
		public virtual string ROID
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				return dataROID;
			}

			set
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				dataROID = value;
			}
		}

		/// <summary>
		/// Loads hard disk data object.
		/// </summary>
		public virtual void Load()
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
		}

		/// <summary>
		/// Forces a load from the hard disk. Used to make sure the custom data is reloaded with the standard data.
		/// </summary>
		public virtual void ForceLoad()
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
		}

		/// <summary>
		/// Saves hard disk data object.
		/// </summary>
		public virtual void Save()
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}

			throw new FailException("Method 'save' not supported yet.");
		}

		/// <summary>
		/// Parents the ROID.
		/// </summary>
		public virtual string ParentROID
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				// The parent ROID is resolved once and cached; a later change of parent does not
				// refresh it.
				if ((parentROID == null) && (parent != null))
				{
					parentROID = ((IPersistentDataObject)parent).ROID;
				}
				return parentROID;
			}
		}

		#endregion IPersistentDataObject members

		#region IHierarchicalDataObject members

		/// <summary>
		/// Convert a base data object to and HDAL representation
		/// </summary>
		/// <param name="childObject">the data object we like to convert</param>
		/// <returns>converted data object that adheres to the HDAL semantics.
		/// when the object could not be converted an appropriate exception is raised</returns>
		public virtual IDataObject ConvertChild(IDataObject childObject)
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}

			// Objects that are already media hierarchical nodes are passed through unchanged, so
			// converting twice is harmless.
			if (childObject is IDICOMMediaHierarchicalDataObject)
			{
				return childObject;
			}

			/*
			 * Get the child type (0004,1430)
			 */
			string dataObjectType = DAIUtil.GetStringValue(childObject, 0x00041430u);
			// A record without a Directory Record Type cannot be typed or given a ROID, so
			// conversion fails instead of producing an untyped node.
			if (dataObjectType == null)
			{
				throw new FailException("Invalid record: DICOM_DIRECTORY_RECORD_TYPE not found.");
			}

			//determine child ROID value
			DICOMMediaAdministration administration = ((DICOMMediaDataObjectManager)dataObjectManager).Administration;
			string childRoidValue = administration.DetermineRoidValue(childObject, dataObjectType);
			// Child ROIDs are made hierarchical by prefixing the parent's own ROID, for example
			// parent "P1" and child value "S2" give "P1S2"; the root, which has no directory
			// record, leaves the child value unprefixed.
			if ((childRoidValue != null) && (DirectoryRecord != null))
			{
				string myRoidValue = ROID;
				if (myRoidValue != null)
				{
					childRoidValue = myRoidValue + childRoidValue;
				}
			}

			// Determine the ReferenceFileID.
			string refRoidValue = null;
			IDICOMDirectoryRecordContainer mrdrContainer = null;
			int mrdrOff = DICOMMediaDataObjectManager.GetOffset(childObject, 0x00041504u); // MRDR offset (0004,1504), only valid for DIRR of type PATIENT

			// A zero offset means the record has no MRDR link, so the referenced file ID is read
			// from the record itself.
			if (mrdrOff != 0)//If childObject is a DIRR of type PATIENT determine ReferencedFileID from the corresponding MRDR
			{
				mrdrContainer = ((DICOMMediaDataObjectManager)dataObjectManager).GetMrdrContainer(mrdrOff);
				IDataObject mrdrRecord = mrdrContainer.DirectoryRecord;
				refRoidValue = GetRefFileID(mrdrRecord);
			}
			else
			{
				refRoidValue = GetRefFileID(childObject);
			}

			// Children are always created with keepAllChildrenInMemory false and share this
			// object's dictionary and lock.
			IDICOMMediaHierarchicalDataObject child = new DICOMMediaHierarchicalDataObject();
			((DICOMMediaHierarchicalDataObject)child).Init(dataObjectType, dataDictionary, childRoidValue, refRoidValue, false, readWriteLock);

			/* Copy data from child to child */
			child.DirectoryRecord = childObject;
			child.DataObjectManager = dataObjectManager;
			child.MrdrRecordContainer = mrdrContainer;

			//Find offset to first child (0004,1420) and set it in children object
			if (childObject.HasAttribute(0x00041420u))
			{
				// Only a positive offset is stored; zero or negative leaves FirstRecordOffset at
				// 0, which the collection treats as having no children to read.
				int firstChildOffset = DAIUtil.GetIntegerValue(childObject, dataDictionary, 0x00041420u);

				// do not bother to set if offset is 0 or negative
				if (firstChildOffset > 0)
				{
					DICOMMediaLazyOrderedCollection childList =
						(DICOMMediaLazyOrderedCollection)((IHierarchicalDataObject)child).Children;

					childList.FirstRecordOffset = firstChildOffset;
				}
			}

			// Copy attributes from dir to media dir
			administration.SetAttributesFrom((IDataObject)child, childObject);

			/* Set the parent after copying everything in case of
			 * shared types in the dictionary. */
			((DICOMMediaHierarchicalDataObject)child).Parent = this;

			// The parent is assigned last so that copying attributes cannot be affected by a
			// parent that shares dictionary types.
			return (IDataObject)child;
		}

		#endregion IHierarchicalDataObject members

		#region INavigableHierarchy members

		/// <summary>
		/// Gets the next record in the directory.
		/// </summary>
		public virtual INavigableHierarchy NextRecord
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				// Navigation is depth first: each call returns the next child of this node, and
				// once these are exhausted it asks the parent for its next record.
				if (children != null)
				{
					// get child collection length
					int childCount = children.Count;

					// get child by index
					if (nextRecordIndex < childCount)
					{
						INavigableHierarchy child = (INavigableHierarchy)children[nextRecordIndex];
						// Each child's navigation is reset as it is handed out, so descending into
						// it starts from its first child.
						child.ResetNavigation();
						nextRecordIndex++;

						return child;
					}
				}

				// no children left or empty or invalid dir
				// try next possibility, otherwise return null
				if (parent != null)
				{
					// Returns null only when the root has run out of children, which ends the
					// walk.
					return ((INavigableHierarchy)parent).NextRecord;
				}

				return null;
			}
		}

		/// <summary>
		/// Resets the directory navigation.
		/// </summary>
		public virtual void ResetNavigation()
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}

			// reset navigation
			nextRecordIndex = 0;
		}

		/// <summary>
		/// Current index.
		/// </summary>
		public virtual int CurrentIndex
		{
			get
			{
				if (!this.initialized)
				{
					throw new FailException("Object is not yet initialized");
				}

				// return navigation
				return nextRecordIndex;
			}
		}

		#endregion INavigableHierarchy members

		#region IOffsetAdjustment members

		/// <summary>
		/// Adjusts the file offsets given a mapping between old and new offsets.
		///
		/// offset mapping is based on new offset = old offset + offset adjustment. Consequently a negative
		/// value represents for example a reduction in offset.
		///
		/// if a mrdr record is part of the offset list then additionally the first child offset reference
		/// is adjusted
		///
		/// when lastObject=false, the fileoffset of the mrdr container for the subsequent sibling is adjusted
		/// when lastObject=true, the fileoffset of the last child of the mrdrContainer (which contains the mrdr
		/// for this object) is adjusted
		/// </summary>
		/// <param name="outputStream">outputStream for creating record container</param>
		/// <param name="lastObject">indicates if this is the last mrdr for which the adjustment should be performed</param>
		public virtual void AdjustOffsets(IDataObjectOutput outputStream, bool lastObject)
		{
			if (!this.initialized)
			{
				throw new FailException("Object is not yet initialized");
			}

			// The output stream must be a DICOMDataObjectOutputStream, because its mapping from
			// old to new offsets drives the adjustment.
			UIntKeyDictionary<int> offsetMapping = ((DICOMDataObjectOutputStream)outputStream).OffsetMapping;
			((DICOMMediaDataObjectManager)dataObjectManager).AdjustOffsets(this, offsetMapping, lastObject);
		}

		#endregion IOffsetAdjustment members

		#region Internal methods

		/// <summary>
		/// String including ROIDValue and FileRefID value.
		/// </summary>
		/// <returns>the debug string.</returns>
		public override string ToString ()
		{
			string roidStr = (dataROID != null ? dataROID : "null");
			string refRoidStr = (referencedObjectROID != null ? referencedObjectROID : "null");

			return base.ToString() + ", ROIDValue='" + roidStr + "' , refRoidValue='" + refRoidStr + "'.";
		}

		#endregion Internal methods

		#region Private methods

		/// <summary>
		/// Get the file ID for child object when setting up child
		/// </summary>
		/// <param name="dataObj">the record, could be MRDR, could be any type that contains ref file id</param>
		/// <returns>the reference file id</returns>
		private string GetRefFileID(IDataObject dataObj)
		{
			// Referenced File ID (0004,1500)
			string[] refFileIdStrings = DAIUtil.GetStringArrayValue(dataObj, 0x00041500u);

			// A missing Referenced File ID gives null, while an attribute present with no values
			// gives an empty string.
			if (refFileIdStrings == null)
			{
				return null;//DAL doesn't do anything with null so neater
			}

			int numFileIdValues = refFileIdStrings.Length;

			// if no file id values create empty string
			if (numFileIdValues == 0)
			{
				return string.Empty;
			}
			else if (numFileIdValues == 1)
			{
				// Only a single-valued ID goes through separator correction; parts of a
				// multi-valued ID are appended as they stand.
				return CorrectFileSeparator(refFileIdStrings[0]);
			}

			// so there are 2 or more file id values.
			StringBuilder refFileIDValueSB = new StringBuilder(64);
			// Multi-valued IDs are joined with the platform separator, so "A", "B", "C" becomes
			// "A", "B" and "C" joined by SystemConstants.fileSeparator.
			for (int i = 0; i < numFileIdValues; i++)
			{
				string refFileIdPart = refFileIdStrings[i];
				refFileIDValueSB.Append(refFileIdPart);

				// append filseparator
				if (i < numFileIdValues - 1)
				{
					refFileIDValueSB.Append(SystemConstants.fileSeparator);
				}
			}

			return refFileIDValueSB.ToString();
		}

		/// <summary>
		/// Ensure for ref file ids that the slash is the correct direction for the O.S.
		/// </summary>
		/// <param name="pathName">the filepath section</param>
		/// <returns>the correct path given the O.S.</returns>
		private string CorrectFileSeparator(string pathName)
		{
			int slashSeen = pathName.IndexOf("/");

			// it isn't there
			if (slashSeen == -1)
			{
				return pathName;
			}

			// must fix it
			return pathName.Replace("/", SystemConstants.fileSeparator);
		}

		#endregion Private methods
	}
}
