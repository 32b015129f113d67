using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
	/// A lazy ordered collection of DataObject implementations in which the
	/// objects are only read from the input data source when required.
	/// This implementation is specific to the DICOM Media.
	/// </summary>
	public class DICOMMediaLazyOrderedCollection : OrderedCollection, IEnumerator
	{
		#region Member variables
		/// <summary>
		/// The parent/owner object of this collection.
		/// </summary>
		private IDICOMMediaHierarchicalDataObject parent;

		/// <summary>
		/// The parent roid.
		/// </summary>
		private string parentROID;

		/// <summary>
		/// The starting position of the first child object (if there is one).
		/// </summary>
		private int startOffset;

		/// <summary>
		/// All objects as soon as they are parsed should be kept in memory ( that is, not removed once data access object is closed )
		/// </summary>
		private bool allObjectsRemainInMemory;

		/// <summary>
		/// Offset list.
		/// </summary>
		private List<int> offsetList;

		/// <summary>
		/// When was the offset list initialized.
		/// </summary>
		private bool offsetListInitialized;

		/// <summary>
		/// Data object manager.
		/// </summary>
		private DICOMMediaDataObjectManager dataObjectManager;

		/// <summary>
		/// Added object index list.
		/// </summary>
		private List<int> addedObjectIndexList;

		/// <summary>
		/// Lock for read/write access.
		/// </summary>
		private object readWriteLock = new object();

		/// <summary>
		/// Current position of the enumerator.
		/// </summary>
		private int enumIndex;
		#endregion Member variables

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DICOMMediaLazyOrderedCollection()
		{
			this.enumIndex = -1;
			this.offsetList = new List<int>();
		}

		/// <summary>
		/// Constructor, which sets all datamembers.
		/// </summary>
		/// <param name="parentObject">reference to parent/owner object of this collection.</param>
		public DICOMMediaLazyOrderedCollection(IDICOMMediaHierarchicalDataObject parentObject)
			:
			this()
		{
			if (parentObject == null)
			{
				throw new ArgumentException("Invalid args to construct DICOMMediaLazyOrderedCollection");
			}

			parent = parentObject;
		}
		#endregion Constructors

		#region Override methods from base class
		/// <summary>
		/// Returns the number of objects in the collection.
		/// </summary>
		public override int Count
		{
			// Count is the records read from the stream plus the objects added since, and reading
			// it may trigger lazy loading of the offset list.
			get
			{
				int count = 0;

				// The lock is the parent's once ReadWriteLock is set (Init), its own until then.
				lock (readWriteLock)
				{
					InitOffsetList(false);

					count = offsetList.Count;

					if (addedObjectIndexList != null)
					{
						count += addedObjectIndexList.Count;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Returns the object at the given index.
		/// </summary>
		/// <param name="index">index.</param>
		/// <returns>the object at the specified index in this collection.</returns>
		public override object this[int index]
		{
			get
			{
				object obj;

				lock (readWriteLock)
				{
					InitOffsetList(false);

					// Indices below offsetList.Count are stored records addressed by stream
					// offset; higher indices map into the added-object list in the order they were
					// added.
					if (index < offsetList.Count)
					{
						// get record at index
						int objectOffset = offsetList[index];

						obj = dataObjectManager.GetObject(objectOffset, parent, allObjectsRemainInMemory);
					}
					else
					{
						// asked for added object
						int addedObjectIndex = index - offsetList.Count;
						if (addedObjectIndexList != null)
						{
							int internalAddIndex = addedObjectIndexList[addedObjectIndex];
							obj = dataObjectManager.GetAddedObject(internalAddIndex);
						}
						else
						{
							throw new IndexOutOfRangeException("Trying to access invalid record at index " + index);
						}
					}
				}

				return obj;
			}
		}

		/// <summary>
		/// Adds an object to the collection.
		/// </summary>
		/// <param name="addObject">the object that has to be added to this collection.</param>
		/// <returns>0 if the object couldn't be added, 1 if added.</returns>
		public override int Add(object addObject)
		{
			int noAdded;
			lock (readWriteLock)
			{
				if (addObject == null)
				{
					return 0;
				}

				dataObjectManager.AddObject(this, addObject);
				noAdded = 1;
			}

			return noAdded;
		}

		/// <summary>
		/// Removes an object from the collection.
		/// </summary>
		/// <param name="removeObject">the object that has to be removed from the collection.</param>
		public override void Remove(object removeObject)
		{
			lock (readWriteLock)
			{
				if (removeObject == null)
				{
					return;
				}

				dataObjectManager.RemoveObject(this, removeObject);
			}
		}

		/// <summary>
		/// Gets an enumerator.
		/// </summary>
		/// <returns>IEnumerator</returns>
		public override IEnumerator GetEnumerator()
		{
			// Each enumeration gets a fresh copy that shares the offset and added lists but keeps
			// its own position, so concurrent enumerations do not disturb each other.
			DICOMMediaLazyOrderedCollection enumerator = new DICOMMediaLazyOrderedCollection(parent);
			enumerator.FirstRecordOffset = startOffset;
			enumerator.AllObjectsInMemory = allObjectsRemainInMemory;
			enumerator.DataObjectManager = dataObjectManager;
			enumerator.OffsetList = offsetList;
			enumerator.ReadWriteLock = readWriteLock;
			// The initialised flag is copied so that the copy does not rebuild the shared offset
			// list a second time.
			enumerator.offsetListInitialized = offsetListInitialized;
			enumerator.AddedObjectIndexList = addedObjectIndexList;

			return enumerator;
		}

		/// <summary>
		/// Checks whether a certain object is already in the collection.
		/// </summary>
		/// <param name="anObject">The object to find in the collection.</param>
		/// <returns><figure>True</figure> if the object is already in the collection.</returns>
		public override bool Contains(object anObject)
		{
			// Each index is loaded in turn through the manager, so a search can parse every
			// record.
			int count = Count;

			for (int i = 0; i < count; i++)
			{
				object aLazyOrderedCollectionObject = this[i];
				if (aLazyOrderedCollectionObject.Equals(anObject))
				{
					return true;
				}
			}

			return false;
		}

		#endregion Override methods from base class

		#region IEnumerator implementation

		/// <summary>
		/// Advances the enumerator to the next element of the collection.
		/// </summary>
		/// <returns>
		/// true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.
		/// </returns>
		public virtual bool MoveNext ()
		{
			enumIndex++;
			// Count is evaluated again on every step, so additions or a refresh during enumeration
			// change where it ends.
			return (enumIndex < Count);
		}

		/// <summary>
		/// Gets the current element in the collection.
		/// </summary>
		public virtual object Current
		{
			get
			{
				if (enumIndex == -1 || enumIndex >= Count)
				{
					throw new InvalidOperationException("The enumerator is positioned before the first element of the collection or after the last element.");
				}
				return this[enumIndex];
			}
		}

		/// <summary>
		/// Sets the enumerator to its initial position, which is before the first element in the collection.
		/// </summary>
		public virtual void Reset()
		{
			enumIndex = -1;
		}

		#endregion IEnumerator implementation

		#region Properties

		/// <summary>
		/// Set the data object manager.
		/// </summary>
		public virtual IDICOMMediaDataObjectManager DataObjectManager
		{
			set
			{
				dataObjectManager = (DICOMMediaDataObjectManager)value;
			}
		}

		/// <summary>
		/// Sets whether all objects as soon as they are parsed should be kept in memory ( that is, not removed once data access object is closed ) .
		/// </summary>
		public virtual bool AllObjectsInMemory
		{
			set
			{
				allObjectsRemainInMemory = value;
			}
		}

		/// <summary>
		/// Gets or sets the offset of the first child record.
		/// </summary>
		public virtual int FirstRecordOffset
		{
			get
			{
				return startOffset;
			}

			set
			{
				startOffset = value;
			}
		}

		/// <summary>
		/// Gets the parent of the children in this collection.
		/// </summary>
		public virtual IDICOMMediaHierarchicalDataObject Parent
		{
			get
			{
				return parent;
			}
		}

		/// <summary>
		/// Gets or sets the added object index list.
		/// </summary>
		public virtual List<int> AddedObjectIndexList
		{
			get
			{
				return addedObjectIndexList;
			}

			set
			{
				addedObjectIndexList = value;
			}
		}

		/// <summary>
		/// Gets or sets the offset list.
		/// </summary>
		public virtual List<int> OffsetList
		{
			get
			{
				List<int> offList;

				lock (readWriteLock)
				{
					InitOffsetList(false);
					offList = offsetList;
				}

				return offList;
			}

			set
			{
				offsetList = value;
			}
		}

		/// <summary>
		/// Sets the read/write lock associated with the parent object.
		/// </summary>
		public virtual object ReadWriteLock
		{
			set
			{
				readWriteLock = value;
			}
		}
		#endregion Properties

		#region Internal methods
		/// <summary>
		/// Initializes the offset list.
		/// </summary>
		/// <param name="isRetry">if set to <c>true</c>, it is a retry after an exception was already caught.</param>
		private void InitOffsetList(bool isRetry)
		{
			// Check if the data object manager is valid or current
			if ((dataObjectManager != null) && dataObjectManager.Obsolete && (parent != null))
			{
				// An obsolete manager is replaced and the parent reloaded before anything else, so
				// offsets are never read against an old index file.
				RefreshCollection();
			}

			if (!offsetListInitialized && dataObjectManager != null)
			{
				// A start offset of zero means there are no children on media, and the list is
				// marked initialised while left empty.
				if (startOffset > 0)
				{
					if (parent == null)
					{
						throw new FailException("Can not init offsets of lazy ordered collection  as parent:" + PatientAnonymization.AnonymizePatientInfoForDeployment(parentROID) + " is not found");
					}

					try
					{
						dataObjectManager.InitOffsetList(offsetList, startOffset, allObjectsRemainInMemory);
					}
					catch (FailException e)
					{
						if (LogEvent.dicomdir.isOn)
						{
							Log.LogUserRecoverableError(LogEvent.dicomdir, "LazyOrderedCollection offset list init Failed, Caught exception: " + e.GetType().FullName, e);
						}

						if (isRetry == false)
						{
							if (LogEvent.dicomdir.isOn)
							{
								Log.LogInfo(LogEvent.dicomdir, "Retrying offset list init");
							}

							// A failed read is retried exactly once and the second failure
							// propagates; the flag is still set after a successful retry.
							InitOffsetList(true);
						}
						else
						{
							throw;
						}
					}
				}

				offsetListInitialized = true;
			}
		}

		/// <summary>
		/// Refresh the collection.
		/// </summary>
		private void RefreshCollection()
		{
			offsetListInitialized = false;
			// A new list is created instead of clearing the old one, because enumerators may still
			// hold a reference to it.
			offsetList = new List<int>();

			dataObjectManager = dataObjectManager.RenewManager();

			if (parentROID == null)
			{
				// The ROID is cached before the parent reference is replaced, so the parent can be
				// looked up again in the renewed manager.
				parentROID = parent.ROID;
			}

			if (dataObjectManager != null)
			{
				try
				{
					parent = (IDICOMMediaHierarchicalDataObject)dataObjectManager.AccessObject(parentROID);

					DICOMMediaLazyOrderedCollection childList =
									(DICOMMediaLazyOrderedCollection)parent.Children;

					startOffset = childList.FirstRecordOffset;
				}
				catch (NotPresentException e)
				{
					if (LogEvent.dicomdir.isOn)
					{
						Log.LogInfo(LogEvent.dicomdir, "LazyOrderedCollection parent may have been deleted: " + PatientAnonymization.AnonymizePatientInfoForDeployment(parentROID), e);
					}

					// If the parent no longer exists, a null parent stops the next refresh, and a
					// non-zero start offset then throws in InitOffsetList.
					parent = null;
				}
			}
			else
			{
				parent = null;
			}

			// Added objects belong to the old manager and are discarded along with it.
			addedObjectIndexList = null;
		}
		#endregion Internal methods
	}
}
