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
    }
}
