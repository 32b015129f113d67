// Stand-in for the platform's attribute filters of DataObjectUtil.FilterObject.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public enum FilterAttribute
    {
        /// <summary>The attributes of an image, Echo Time (0018,0081) left out.</summary>
        imageNotEchoTime,
    }
}
