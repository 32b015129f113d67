// Stand-in for the platform's query-expression factory: handed to the RQL parser, and the factory of its generic query controller (expressions tested on each data object).
using System.Text.RegularExpressions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryExpressionFactory : IDataQueryExpressionFactory
    {
        public IDataQueryExpression AlwaysTrue() { return new QueryExpression(o => true); }

        public IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            return new QueryExpression(o => ((QueryExpression)firstExpression).Matches(o) && ((QueryExpression)secondExpression).Matches(o));
        }

        public IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            return new QueryExpression(o => ((QueryExpression)firstExpression).Matches(o) || ((QueryExpression)secondExpression).Matches(o));
        }

        public IDataQueryExpression Not(IDataQueryExpression expression)
        {
            return new QueryExpression(o => !((QueryExpression)expression).Matches(o));
        }

        /// <summary>A sequence attribute with an item that meets the sub-expression.</summary>
        public IDataQueryExpression Contains(uint tag, IDataQueryExpression subExpression)
        {
            return new QueryExpression(o =>
            {
                IDataObject[] items = o.HasAttribute(tag) ? o.GetDataObject(tag) : null;
                if (items != null)
                    foreach (IDataObject item in items)
                        if (item != null && ((QueryExpression)subExpression).Matches(item)) return true;
                return false;
            });
        }

        public IDataQueryExpression Exists(uint tag) { return new QueryExpression(o => o.HasAttribute(tag)); }

        public IDataQueryExpression Equals(uint tag, IDataAttributeValue val) { return Comparing(tag, val, r => r == CompareResult.Equal); }

        public IDataQueryExpression Less(uint tag, IDataAttributeValue val) { return Comparing(tag, val, r => r == CompareResult.IsSmaller); }

        public IDataQueryExpression LessEqual(uint tag, IDataAttributeValue val) { return Comparing(tag, val, r => r == CompareResult.IsSmaller || r == CompareResult.Equal); }

        public IDataQueryExpression Greater(uint tag, IDataAttributeValue val) { return Comparing(tag, val, r => r == CompareResult.GreaterThan); }

        public IDataQueryExpression GreaterEqual(uint tag, IDataAttributeValue val) { return Comparing(tag, val, r => r == CompareResult.GreaterThan || r == CompareResult.Equal); }

        /// <summary>A string attribute that matches a DICOM wildcard (* any run, ? one character).</summary>
        public IDataQueryExpression Matches(uint tag, string wildcardString)
        {
            Regex pattern = new Regex("^" + Regex.Escape(wildcardString).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.Singleline);
            return new QueryExpression(o =>
            {
                IDataAttributeValue value = o.HasAttribute(tag) ? o.GetAttributeValue(tag) : null;
                return value is IString && ((IString)value).Value != null && pattern.IsMatch(((IString)value).Value.Trim());
            });
        }

        /// <summary>The object's value of the tag compared with the given one (object value first).</summary>
        private static IDataQueryExpression Comparing(uint tag, IDataAttributeValue val, System.Predicate<CompareResult> accept)
        {
            return new QueryExpression(o =>
            {
                IDataAttributeValue value = o.HasAttribute(tag) ? o.GetAttributeValue(tag) : null;
                return value != null && val != null && accept(value.Compare(val));
            });
        }
    }
}
