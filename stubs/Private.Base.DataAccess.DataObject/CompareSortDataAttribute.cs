// Stand-in for the platform's attribute comparer: orders data attributes by ascending tag (as unsigned numbers).
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class CompareSortDataAttribute : IComparer
    {
        public int Compare(object x, object y)
        {
            return ((IDataAttribute)x).Tag.CompareTo(((IDataAttribute)y).Tag);
        }
    }
}
