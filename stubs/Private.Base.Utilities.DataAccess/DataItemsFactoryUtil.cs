// Stand-in for the platform's factory helpers of data items: creation through a broker and typed setters (DICOM VR left to the object, -1).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DataItemsFactoryUtil
    {
        /// <summary>A new data attribute of the family the broker context registers under "IDataAttribute".</summary>
        public static IDataAttribute CreateIDataAttribute(IBroker broker)
        {
            return (IDataAttribute)broker.CreateInstance("IDataAttribute");
        }

        public static void SetIInt16(IDataObjectWriteAccess dataObject, uint tag, short value)
        {
            dataObject.SetInt16(tag, 1, -1, new[] { value });
        }

        public static void SetIString(IDataObjectWriteAccess dataObject, uint tag, string value)
        {
            dataObject.SetString(tag, 15, -1, new[] { value });
        }

        public static void SetIDoubleArray(IDataObjectWriteAccess dataObject, uint tag, double[] values)
        {
            dataObject.SetDouble(tag, 14, -1, values);
        }
    
        public static void SetIDataObject(IDataObjectWriteAccess dataObject, uint tag, IDataObject value)
        {
            dataObject.SetDataObject(tag, 20, -1, new[] { value });
        }
    }
}
