namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    using System;
    using System.Collections;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Represents a DICOM Data Object that contains child DICOM Objects. 
    /// Together with the attribute values that it inherits from the 
    /// <code>DICOMDataObject</code> class, this element models a
    /// traditional hierarchical data structure in which each element is
    /// composed of a number of attributes (1 to n) and contains zero or more
    /// child elements, which in turn contain attributes and children.
    /// The root element of a data object is always a hierarchical data object
    /// (because it contains child elements) and therefore always implements
    /// the IHierarchicalDataObject interface. However it does not have
    /// a parent, so <code>Parent</code> always returns 
    /// <code>null</code>.
    /// </summary>
    /// <remarks>(Create Date: 03/18/2005)</remarks>
    public class DICOMHierarchicalDataObject : DICOMDataObject, IHierarchicalDataObjectModify
    {
        /// <summary>
        /// Reference to the parent of this object (or null if topmost object).
        /// </summary>
        protected internal IHierarchicalDataObject parent = null;

        /// <summary>
        /// List that represents the children of this objects - objects that 
        /// are themselves hierarchical, but that may also themselves contain a 
        /// list of children.
        /// </summary>
        protected internal IList children = null;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public DICOMHierarchicalDataObject()
        {
            // A list is ready from construction; the accessors still require initialized, which
            // this constructor does not set.
            this.children = new OrderedCollection();
        }

        /// <summary>
        /// Constructor specifying the assignment of an externally provided list.
        /// </summary>
        /// <param name="children"> as for user.</param>
        protected DICOMHierarchicalDataObject(IList children)
        {
            // The list passed in is stored by reference, so changes made through it and through
            // this object are seen by both.
            this.children = children;
        }
        #region public methods
        #region implements IHierarchicalDataObject, the subset of IHierarchicalDataObjectModify

        #region public methods defined in the IHierarchicalDataObject interface
        /// <summary>
        /// Gets the owning parent of this current data object.
        /// </summary>
        /// <value>Null if the current data object is a top object (the root).
        /// Otherwise the result will not be null.</value>
        /// This method should never return null because each DataObject is either
        /// a root within a DataObjectFactory or a child/nested under some other
        /// DataObject. However it may have been implemented to return null if called
        /// for a child that has NOT yet been added as a child of the parent.
        public virtual IHierarchicalDataObject Parent
        {
            get
            {
                // Every accessor and modifier checks initialized first; using the object before
                // initialization always fails.
                if (!this.initialized)
                {
                    throw new FailException("Object is not yet initialized");
                }
                else
                {
                    return this.parent;
                }
            }

            set
            {
                if (!this.initialized)
                {
                    throw new FailException("Object is not yet initialized");
                }
                else
                {
                    // Only the reference held here changes; the new parent's children list is not
                    // updated.
                    this.parent = value;
                }
            }
        }

        /// <summary>
        /// Returns the number of children.
        /// </summary>
        /// <value>as of user.</value>
        public virtual int NumberOfChildren
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Object is not yet initialized");
                }
                else
                {
                    return this.children.Count;
                }
            }
        }

        /// <summary>
        /// Returns the total number of children of the specified data
        /// object type.
        /// </summary>
        /// <param name="dataObjectType">The data object type name.</param>
        /// <returns>as of user.</returns>
        public virtual int GetNumberOfChildrenOfType(string dataObjectType)
        {
            if (!this.initialized)
            {
                throw new FailException("Object is not yet initialized");
            }

            int numberOfChildren = this.children.Count;
            int numberWithType = 0;
            for (int i = 0; i < numberOfChildren; i++)
            {
                // Each child must be an IDataObject or the cast throws; the type name is matched
                // exactly, while GetChildrenOfType uses IsKindOfType and so also matches derived
                // types.
                IDataObject o = (IDataObject)this.children[i];
                if (o.Type.Equals(dataObjectType))
                {
                    ++numberWithType;
                }
            }

            return numberWithType;
        }

        /// <summary>
        /// Gets the list of all the children of this data object.
        /// </summary>
        /// <value>The populated children.</value>
        public virtual IList Children
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Object is not yet initialized");
                }
                else
                {
                    return this.children;
                }
            }
        }

        /// <summary>
        /// Returns a list of children of the specified data object type.
        /// </summary>
        /// <param name="dataObjectType">The type name as specified in an IDataDictionary abstraction</param>
        /// <returns>as of user.</returns>
        public virtual IList GetChildrenOfType(string dataObjectType)
        {
            if (!this.initialized)
            {
                throw new FailException("Object is not yet initialized");
            }

            // Unlike GetNumberOfChildrenOfType, this needs a dictionary that knows the type name
            // and fails for an unknown type instead of returning an empty list.
            if (this.Dictionary == null)
            {
                throw new FailException("Data Dictionary not present.");
            }

            if (!this.Dictionary.HasObjectTypeDefinition(dataObjectType))
            {
                throw new FailException("Data object type: " + dataObjectType + " not known in repository.");
            }

            int numberOfChildren = this.children.Count;
            // A new list is returned, so changing it does not change this object's children.
            IList list = new OrderedCollection();
            for (int i = 0; i < numberOfChildren; i++)
            {
                IDataObject child = (IDataObject)this.children[i];
                if (child.IsKindOfType(dataObjectType))
                {
                    list.Add(child);
                }
            }

            return list;
        }
        #endregion
        #endregion implements IHierarchicalDataObject part (subset of IHierarchicalDataObjectModify)

        #region implements IHierarchicalDataObjectModify, the subset of IHierarchicalDataObject
        /// <summary>
        /// Adds the specified data object instance to the end of the list of child data objects
        /// for this data object.
        /// </summary>
        /// <param name="child">The new data object to be added.</param>
        public virtual void AddChild(IDataObject child)
        {
            if (!this.initialized)
            {
                throw new FailException("Object is not yet initialized");
            }
            else
            {
                // No check is made for null, duplicates or an existing parent, and the child's
                // Parent is not set.
                this.children.Add(child);
            }
        }

        /// <summary>
        /// Removes the specified child data object instance from the list of child data objects
        /// for the current data object.
        /// </summary>
        /// <param name="child">The data object to be removed.</param>
        public virtual void RemoveChild(IDataObject child)
        {
            if (!this.initialized)
            {
                throw new FailException("Object is not yet initialized");
            }
            else
            {
                this.children.Remove(child);
            }
        }

        /// <summary>
        /// Adds a list of child objects to this data object.
        /// </summary>
        /// <param name="children">A List of IHierarchicalDataObject.</param>
        public virtual void AddChildren(IList children)
        {
            if (!this.initialized)
            {
                throw new FailException("Object is not yet initialized");
            }

            // The casts run one by one, so an element that is not IHierarchicalDataObject throws
            // after the elements before it were already added.
            int numChildren = children.Count;

            for (int i = 0; i < numChildren; i++)
            {
                IHierarchicalDataObject child = (IHierarchicalDataObject)children[i];

                this.AddChild(child);
            }
        }
        #endregion
        #endregion
    }
}
