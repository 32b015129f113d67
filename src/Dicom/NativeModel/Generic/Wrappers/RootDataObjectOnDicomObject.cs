using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using System;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic.Wrappers
{
    /// <summary>
    /// Class RootDataObjectOnDicomObject. It represents the ROOT type data object.
    /// </summary>
    internal class RootDataObjectOnDicomObject : IPersistentDataObject
    {
        /// <summary>
        /// Every patient query and every child wrapper uses this connection.
        /// </summary>
        IDeviceAccess daiStarConnection;
        /// <summary>
        /// Constructor for RootDataObjectOnDicomObject class
        /// </summary>
        /// <param name="repConnection">instance of IDeviceAccess connection instance.</param>
        public RootDataObjectOnDicomObject(IDeviceAccess repConnection)
        {
            this.daiStarConnection = repConnection;
        }

        #region NotImplemented methods
        //Properties not implemented
        #region public uint[] AttributeTags { get { }
        /// <summary>
        /// Property AttributeTags. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <returns>Returns a null.</returns>
        public uint[] AttributeTags
        {
            get 
            {
                LogMessage();
                return null;
            }
        }
        #endregion
        #region public IList Attributes { get { }
        /// <summary>
        /// Property Attributes. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <returns>Returns a null.</returns>
        public IList Attributes
        {
            get 
            {
                LogMessage();
                return null;
            }
        }
        #endregion

        //methods not implemented
        #region public IDataAttribute GetAttribute(uint tag) { }
        /// <summary>
        /// Property GetAttribute. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <returns>Returns a null of IDataAttribute type.</returns>
        public IDataAttribute GetAttribute(uint tag)
        {
            LogMessage();
            return null;
     
        }
        #endregion
        #region public IDataAttributeValue GetAttributeValue(uint tag) { }
        /// <summary>
        /// Property GetAttributeValue. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <returns>Returns a null of IDataAttributeValue type.</returns>
        public IDataAttributeValue GetAttributeValue(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public bool HasAttribute(uint tag) { }
        /// <summary>
        /// Property HasAttribute. It logs a message with LogLevel as warning.Returns false. 
        /// </summary>
        /// <returns>Returns false.</returns>
        public bool HasAttribute(uint tag)
        {
            LogMessage();
            return false;
        }
        #endregion
        #region public void Init(string dataObjectType) { }
        /// <summary>
        /// Property Init. It logs a message with LogLevel as warning.Throws a NotImplementException. 
        /// </summary>
        /// <param name="dataObjectType"></param>
        public void Init(string dataObjectType)
        {
            LogMessage();
            throw new NotImplementedException();
        }
        #endregion
        #region public void InitFrom(IDataObject dataObject) { }
        /// <summary>
        /// Property InitFrom. It logs a message with LogLevel as warning.Throws a NotImplementException. 
        /// </summary>
        /// <param name="dataObject"></param>
        public void InitFrom(IDataObject dataObject)
        {
            LogMessage();
            throw new NotImplementedException();
        }
        #endregion

        //Methods implemented 
        #region public bool IsKindOfType(string anObjectType) { }
        /// <summary>
        /// Property IsKindOfType. Returns a value based on  Object type. 
        /// </summary>
        /// <returns>Returns true if the object type is ROOT else false.</returns>
        public bool IsKindOfType(string anObjectType)
        {
            // The comparison ignores case and culture, so "root" and "Root" also match.
            if (string.Compare(anObjectType, "ROOT", true, CultureInfo.InvariantCulture) == 0)
            {
                return true;
            }
            return false;

        }
        #endregion
     
        #region public int NumberOfAttributes { get { } }
        /// <summary>
        /// Property NumberOfAttributes. Returns 0. 
        /// </summary>
        /// <returns>Returns a 0.</returns>
        public int NumberOfAttributes
        {
            get { return 0 ;}
        }
        #endregion
        #region public string Type { get { } }
        /// <summary>
        /// Property Type. Returns the value ROOT as the type. 
        /// </summary>
        /// <returns>Returns a ROOT.</returns>
        public string Type
        {
            get { return "ROOT"; } 
        }
        #endregion
     
        //methods not implemented
        #region public IBulkData[] GetBulkData(uint tag) { }
        /// <summary>
        /// Property GetBulkData tag. It logs a message with LogLevel as warning and returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of IBulkData type</returns>
        public IBulkData[] GetBulkData(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public byte[] GetByte(uint tag) { }
        /// <summary>
        /// Property GetByte tag. It logs a message with LogLevel as warning and returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of byte array type.</returns>
        public byte[] GetByte(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public IDataObject[] GetDataObject(uint tag) { }
        /// <summary>
        /// Property GetDataObject. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of IDataObject type.</returns>
        public IDataObject[] GetDataObject(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public string[] GetDataROID(uint tag) { }
        /// <summary>
        /// Property GetDataROID. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of string array type.</returns>
        public string[] GetDataROID(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public double[] GetDouble(uint tag) { }
        /// <summary>
        /// Property GetDouble It logs a message with LogLevel as warning.Returns a null.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of double array type.</returns>
        public double[] GetDouble(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public short[] GetInt16(uint tag) { }
        /// <summary>
        /// Property GetInt16. It logs a message with LogLevel as warning.Returns a null.. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of short array type.</returns>
        public short[] GetInt16(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public int[] GetInt32(uint tag) { }
        /// <summary>
        /// Property GetInt32. It logs a message with LogLevel as warning.Returns a null.. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of int array type.</returns>
        public int[] GetInt32(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public long[] GetInt64(uint tag) { }
        /// <summary>
        /// Property GetInt64. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of long array type.</returns>
        public long[] GetInt64(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public float[] GetSingle(uint tag) { }
        /// <summary>
        /// Property GetSingle. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of float array type.</returns>
        public float[] GetSingle(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public string[] GetString(uint tag) { }
        /// <summary>
        /// Property GetString. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of string array type.</returns>
        public string[] GetString(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public ushort[] GetUInt16(uint tag) { }
        /// <summary>
        /// Property GetUInt16. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of ushort array type.</returns>
        public ushort[] GetUInt16(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public uint[] GetUInt32(uint tag) { }
        /// <summary>
        /// Property GetUInt32. It logs a message with LogLevel as warning.Returns a null. 
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>Returns a null value of uint array type.</returns>
        public uint[] GetUInt32(uint tag)
        {
            LogMessage();
            return null;

        }
        #endregion
        #region public void RemoveTag(uint tag) { }
        /// <summary>
        /// Method RemoveTag. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        public void RemoveTag(uint tag)
        {
            throw new NotImplementedException();

        }
        #endregion
        #region public void SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[]  values) { }
        /// <summary>
        /// Method SetBulkData. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[]  values)
        {
            throw new NotImplementedException();

        }
        #endregion
        #region public void SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values) { }
        /// <summary>
        /// Method SetByte. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values)
        {
            throw new NotImplementedException();

        }
        #endregion
        #region public void SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[]  values) { }
        /// <summary>
        /// Method SetDataObject. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values) { }
        /// <summary>
        /// Method SetDataROID. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values) { }
        /// <summary>
        /// Method SetDouble. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region public void SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values) { }
        /// <summary>
        /// Method SetInt16. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values) { }
        /// <summary>
        /// Method SetInt32. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values) { }
        /// <summary>
        /// Method SetInt64. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values) { }
        /// <summary>
        /// Method SetSingle. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values) { }
        /// <summary>
        /// Method SetString. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
        {
            throw new NotImplementedException();

        }
        #endregion
        #region public void SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values) { }
        /// <summary>
        /// Method SetUInt16. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
        #region public void SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values) { }
        /// <summary>
        /// Method SetUInt32. It throws a NotImplementException. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="dorlelioRepresentation"></param>
        /// <param name="dicomRepresentation"></param>
        /// <param name="values"></param>
        public void SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values)
        {
            throw new NotImplementedException(); 

        }
        #endregion
      
        //methods not implemented
        #region public void ForceLoad() { }
        /// <summary>
        /// Method ForceLoad. It throws a NotImplementException. 
        /// </summary>
        public void ForceLoad()
        {
         throw new NotImplementedException();
        }
        #endregion
        #region public void Load() { }
        /// <summary>
        /// Method Load. It throws a NotImplementException. 
        /// </summary>
        public void Load()
        {
            throw new NotImplementedException();
        }
        #endregion
        #region public string ParentROID { get { } }
        /// <summary>
        /// Property ParentROID. It throws a NotImplementException. 
        /// </summary>
        public string ParentROID
        {
            get { throw new NotImplementedException();}
        }
        #endregion
        #region public string ROID { get { } }
        /// <summary>
        /// Property ROID. Returns Root as the root ROID. 
        /// </summary>
        public string ROID
        {
            get {return "Root";}
        }
        #endregion
        #region public void Save() { }
       
       
        /// <summary>
        /// Saving the root object is not supported, so this always throws NotImplementedException.
        /// </summary>
        public void Save()
        {
            throw new NotImplementedException();
        }
        #endregion
        #endregion
       
        #region "HierarchicalDataObject"
        #region public IList Children { get { IList list =} }
       
        /// <summary>
        /// Each read queries the connection again and builds a new list. Callers that need the list
        /// several times should keep one copy.
        /// </summary>
        public IList Children
        {
            get
            {
                // Passing null asks the connection for patients without any filter.
                IList<IndexDicomObject> patientObjs = this.daiStarConnection.GetPatient(null);
                IList children = new List<IDataObject>();
                foreach (IndexDicomObject patientObj in patientObjs)
                {
                    IDataObject pdoPatient = null;
                    // Index entries with a null Result are skipped. The list can therefore be
                    // shorter than the number of entries returned, and it is empty when there are
                    // none.
                    if (patientObj.Result != null)
                    {
                        // Each child shares the root's connection, so patient objects load through
                        // the same repository.
                        pdoPatient = new DicomObjectToPDO(patientObj.Result, this.daiStarConnection, patientObj.Type, patientObj.IndexURI);
                        children.Add(pdoPatient);
                    }
                }
                return children;
            }
        }
        #endregion
        #region public IList GetChildrenOfType(string dataObjectType) { }
        /// <summary>
        /// Property GetChildrenOfType. Returns all children.
        /// </summary>
        /// <param name="dataObjectType"></param>
        /// <returns>Returns IList instance.</returns>
        public IList GetChildrenOfType(string dataObjectType)
        {
            // this is not implemented for DDODAI at all, because DDODAI does not filter during the index phase
            // (filtering would only make sense when being done on the DMS, which DDODAI does never.
            // thus, this method always returns all children
            return this.Children;
        }
        #endregion
        #region public int GetNumberOfChildrenOfType(string dataObjectType) { }
        /// <summary>
        /// Method GetNumberOfChildrenOfType. It throws a NotImplementException.
        /// </summary>
        /// <param name="dataObjectType"></param>
        public int GetNumberOfChildrenOfType(string dataObjectType)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region public int NumberOfChildren { get { return this.Children.Count; } }
        /// <summary>
        /// Property NumberOfChildren. Returns the number of patient objects of the connection.
        /// </summary>
        /// <returns>Return number of children.</returns>
        public int NumberOfChildren
        {
            // This runs the full patient query and builds every child object just to count them.
            get { return this.Children.Count; }
        }
        #endregion
        #region public IHierarchicalDataObject Parent { get { } }
        /// <summary>
        /// Property Parent. The root data object does not have Parent.
        /// </summary>
        /// <returns>Returns null.</returns>
        public IHierarchicalDataObject Parent
            {
            get
            {
                return null;
            }
        }
        #endregion

        #endregion "HierarchicalDataObject"

        #region Members the data-object interfaces also ask for
        /// <summary>The root keeps its ROID.</summary>
        string IPersistentDataObject.ROID
        {
            get { return ROID; }
        }

        /// <summary>The root has no parent to set.</summary>
        IHierarchicalDataObject IHierarchicalDataObject.Parent
        {
            get { return Parent; }
            set { throw new NotImplementedException(); }
        }

        public int GetDORLELIORepresentation(uint tag)
        {
            LogMessage();
            return -1;
        }

        public int GetDICOMRepresentation(uint tag)
        {
            LogMessage();
            return -1;
        }

        int IDataAttributeValue.NrOfElements
        {
            get { return 1; }
        }

        /// <summary>There is one root per device: equal only to itself.</summary>
        CompareResult IDataAttributeValue.Compare(IDataAttributeValue compareValue)
        {
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        void IDataAttributeValue.InitFrom(IDataAttributeValue dataAttributeValue)
        {
            LogMessage();
            throw new NotImplementedException();
        }

        public object this[uint tag]
        {
            get
            {
                LogMessage();
                return null;
            }
            set { throw new NotImplementedException(); }
        }
        #endregion

        #region Private Member
        /// <summary>
        /// Method LogMessage. It logs a message with Log level as Warning "Method not supported on ROOT Data Object"
        /// </summary>
        private void LogMessage()
        {
            // Unsupported read members log this warning and return null or false, while
            // unsupported writes throw. Callers must handle null results.
            Log.LogWarning(LogEvent.rootDataObjectOnDicomObject, "Method not supported on ROOT Data Object");

        }
        #endregion
    }
}
