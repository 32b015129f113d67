// Stand-in for the platform's data query item: the object type to look for, the expression its objects must match, an optional sort and a DICOM priority.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class DataQuery : IDICOMDataQuery
    {
        public DataQuery() { }

        public DataQuery(string objectType, IDataQueryExpression expression)
        {
            ObjectType = objectType;
            Expression = expression;
        }

        public IDataQueryExpression Expression { get; set; }
        public string ObjectType { get; set; }
        public IList SortAttributes { get; set; }

        /// <summary>DIMSE priority (0000,0700): 0 medium (default), 1 high, 2 low.</summary>
        public int Priority { get; set; }
    }
}
