// Stand-in for the platform's query-expression factory: handed to the RQL parser, and the factory of its generic query controller (expressions tested on each data object; values of two kinds compared by their text).
using System.Collections;
using System.Text.RegularExpressions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class QueryExpressionFactory : IDataQueryExpressionFactory
    {
        private readonly bool carried;

        public QueryExpressionFactory() { }

        /// <summary>The factory a query controller hands out: its expressions are carried by a query (Expression, with the tags they test), tested on the connection's objects with the dictionary's definitions.</summary>
        public QueryExpressionFactory(IDataDictionary dictionary, IDataQueryExpressionFactory nativeFactory, bool strict, IDataRepositoryConnection connection)
        {
            carried = true;
        }

        /// <summary>The expression as this factory hands it out: wrapped with the tags it and its operands test when the factory is a controller's.</summary>
        private IDataQueryExpression Out(QueryExpression made, uint[] tags, System.Func<IDataQueryExpressionFactory, IDataQueryExpression> rebuild, params IDataQueryExpression[] operands)
        {
            made.Rebuild = rebuild;
            if (!carried) return made;
            ArrayList requested = new ArrayList();
            foreach (uint tag in tags) if (!requested.Contains(tag)) requested.Add(tag);
            foreach (IDataQueryExpression operand in operands)
                if (operand is Expression)
                    foreach (object tag in ((Expression)operand).RequestedTags) if (!requested.Contains(tag)) requested.Add(tag);
            return new Expression(made, requested) { Rebuild = rebuild };
        }

        public IDataQueryExpression AlwaysTrue() { return Out(new QueryExpression(o => true), new uint[0], f => f.AlwaysTrue()); }

        public IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            return Out(new QueryExpression(o => ((QueryExpression)firstExpression).Matches(o) && ((QueryExpression)secondExpression).Matches(o)), new uint[0], f => f.And(In(firstExpression, f), In(secondExpression, f)), firstExpression, secondExpression);
        }

        public IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            return Out(new QueryExpression(o => ((QueryExpression)firstExpression).Matches(o) || ((QueryExpression)secondExpression).Matches(o)), new uint[0], f => f.Or(In(firstExpression, f), In(secondExpression, f)), firstExpression, secondExpression);
        }

        public IDataQueryExpression Not(IDataQueryExpression expression)
        {
            return Out(new QueryExpression(o => !((QueryExpression)expression).Matches(o)), new uint[0], f => f.Not(In(expression, f)), expression);
        }

        /// <summary>A sequence attribute with an item that meets the sub-expression.</summary>
        public IDataQueryExpression Contains(uint tag, IDataQueryExpression subExpression)
        {
            return Out(new QueryExpression(o =>
            {
                IDataObject[] items = o.HasAttribute(tag) ? o.GetDataObject(tag) : null;
                if (items != null)
                    foreach (IDataObject item in items)
                        if (item != null && ((QueryExpression)subExpression).Matches(item)) return true;
                return false;
            }), new[] { tag }, f => f.Contains(tag, In(subExpression, f)), subExpression);
        }

        public IDataQueryExpression Exists(uint tag) { return Out(new QueryExpression(o => o.HasAttribute(tag)), new[] { tag }, f => f.Exists(tag)); }

        public IDataQueryExpression Equals(uint tag, IDataAttributeValue val) { return Out(Comparing(tag, val, r => r == CompareResult.Equal), new[] { tag }, f => f.Equals(tag, val)); }

        public IDataQueryExpression Less(uint tag, IDataAttributeValue val) { return Out(Comparing(tag, val, r => r == CompareResult.IsSmaller), new[] { tag }, f => f.Less(tag, val)); }

        public IDataQueryExpression LessEqual(uint tag, IDataAttributeValue val) { return Out(Comparing(tag, val, r => r == CompareResult.IsSmaller || r == CompareResult.Equal), new[] { tag }, f => f.LessEqual(tag, val)); }

        public IDataQueryExpression Greater(uint tag, IDataAttributeValue val) { return Out(Comparing(tag, val, r => r == CompareResult.GreaterThan), new[] { tag }, f => f.Greater(tag, val)); }

        public IDataQueryExpression GreaterEqual(uint tag, IDataAttributeValue val) { return Out(Comparing(tag, val, r => r == CompareResult.GreaterThan || r == CompareResult.Equal), new[] { tag }, f => f.GreaterEqual(tag, val)); }

        /// <summary>A string attribute (its first value) that matches a DICOM wildcard (* any run, ? one character).</summary>
        public IDataQueryExpression Matches(uint tag, string wildcardString)
        {
            Regex pattern = new Regex("^" + Regex.Escape(wildcardString).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.Singleline);
            return Out(new QueryExpression(o =>
            {
                IDataAttributeValue value = o.HasAttribute(tag) ? o.GetAttributeValue(tag) : null;
                string text = value is IString ? ((IString)value).Value : value != null ? Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(o, tag) : null;
                return text != null && pattern.IsMatch(text.Trim());
            }), new[] { tag }, f => f.Matches(tag, wildcardString));
        }

        /// <summary>The operand as made by the other factory.</summary>
        private static IDataQueryExpression In(IDataQueryExpression operand, IDataQueryExpressionFactory factory)
        {
            return ((QueryExpression)operand).Convert(factory);
        }

        /// <summary>The object's value of the tag compared with the given one (object value first).</summary>
        private static QueryExpression Comparing(uint tag, IDataAttributeValue val, System.Predicate<CompareResult> accept)
        {
            return new QueryExpression(o =>
            {
                IDataAttributeValue value = o.HasAttribute(tag) ? o.GetAttributeValue(tag) : null;
                return value != null && val != null && accept(value.GetType() == val.GetType() ? value.Compare(val) : CompareText(value, val));
            });
        }

        /// <summary>Values of two kinds (a stored object's and a request's) compared by their text.</summary>
        private static CompareResult CompareText(IDataAttributeValue value, IDataAttributeValue val)
        {
            int c = string.CompareOrdinal((Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(value) ?? "").Trim(),
                (Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringRepresentationOfValue(val) ?? "").Trim());
            return c == 0 ? CompareResult.Equal : c < 0 ? CompareResult.IsSmaller : CompareResult.GreaterThan;
        }
    }
}
