// Stand-in for the platform's builder of query expressions.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQueryExpressionFactory
    {
        IDataQueryExpression AlwaysTrue();
        IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression);
        IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression);
        IDataQueryExpression Not(IDataQueryExpression expression);
        IDataQueryExpression Contains(uint tag, IDataQueryExpression subExpression);
        IDataQueryExpression Exists(uint tag);
        IDataQueryExpression Equals(uint tag, IDataAttributeValue val);
        IDataQueryExpression Less(uint tag, IDataAttributeValue val);
        IDataQueryExpression LessEqual(uint tag, IDataAttributeValue val);
        IDataQueryExpression Greater(uint tag, IDataAttributeValue val);
        IDataQueryExpression GreaterEqual(uint tag, IDataAttributeValue val);
        /// <summary>Attribute matches a DICOM wildcard string (* and ?).</summary>
        IDataQueryExpression Matches(uint tag, string wildcardString);
    }
}
