// Stand-in for the platform's update helpers of data objects.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIUpdateUtil
    {
        /// <summary>Removes the attribute; an absent one is ignored.</summary>
        public static void RemoveDataAttribute(IDataObject dataObject, uint tag)
        {
            if (dataObject != null && dataObject.HasAttribute(tag)) dataObject.RemoveTag(tag);
        }

        /// <summary>Appends items to the data-object array of the attribute (set anew when absent).</summary>
        public static void ExtendDORLELIODataObjectArrayValue(IDataObject dataObject, uint tag, IDataObject[] values)
        {
            IDataObject[] old = DAIUtil.GetDataObjectArrayValue(dataObject, tag) ?? new IDataObject[0];
            IDataObject[] all = new IDataObject[old.Length + values.Length];
            old.CopyTo(all, 0);
            values.CopyTo(all, old.Length);
            if (dataObject.HasAttribute(tag))
                dataObject.SetDataObject(tag, dataObject.GetDORLELIORepresentation(tag), dataObject.GetDICOMRepresentation(tag), all);
            else
                DAIUtil.SetDataObjectArrayValue(dataObject, tag, all);
        }

        /// <summary>Moves every attribute of source to destination; an attribute destination has already is replaced only with overwrite.</summary>
        public static void MoveAllAttributes(IDataObject source, IDataObject destination)
        {
            MoveAllAttributes(source, destination, true);
        }

        public static void MoveAllAttributes(IDataObject source, IDataObject destination, bool overwrite)
        {
            foreach (uint tag in source.AttributeTags)
            {
                if (overwrite || !destination.HasAttribute(tag)) DataObjectUtil.CopyAttribute(source, destination, tag);
                source.RemoveTag(tag);
            }
        }
    }
}
