// Stand-in for the platform's repository query language (RQL) parser: "select ... from TYPE [where CONDITION {and|or CONDITION}]".
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.RQL;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class RQL : IRQL
    {
        private static readonly Regex Statement = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)\s*(?:where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(?:(and|or)\s+)?(0x[0-9A-Fa-f]{8})\s*(=|like)\s*'([^']*)'\s*", RegexOptions.IgnoreCase);

        /// <summary>
        /// The query for TYPE whose expression, made by the expression factory, holds the conditions read left to right;
        /// a condition is "0xGGGGEEEE = 'value'" (the attribute's first string value is the value) or
        /// "0xGGGGEEEE like 'wildcard'" (* any run, ? one character). Without where every object of the type matches.
        /// </summary>
        public IDataQuery Parse(IDataQueryItemsFactory itemsFactory, QueryExpressionFactory expressionFactory, object context, IDataDictionary dictionary, string statement)
        {
            Match match = Statement.Match(statement);
            if (!match.Success) throw new FormatException("Not an RQL statement: " + statement);
            IDataQueryExpression expression = expressionFactory.AlwaysTrue();
            var tags = new ArrayList();
            string rest = match.Groups[2].Success ? match.Groups[2].Value : "";
            bool first = true;
            while (rest.Trim().Length > 0)
            {
                Match condition = Condition.Match(rest);
                if (!condition.Success || (first == condition.Groups[1].Success)) throw new FormatException("Bad RQL condition: " + rest);
                uint tag = uint.Parse(condition.Groups[2].Value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                IDataQueryExpression test = expressionFactory.Matches(tag, condition.Groups[4].Value);
                if (first) expression = test;
                else if (condition.Groups[1].Value.Equals("and", StringComparison.OrdinalIgnoreCase)) expression = expressionFactory.And(expression, test);
                else expression = expressionFactory.Or(expression, test);
                if (!tags.Contains(tag)) tags.Add(tag);
                first = false;
                rest = rest.Substring(condition.Length);
            }
            return new DataQuery(match.Groups[1].Value, new Expression((IPkgDataQueryExpression)expression, tags));
        }
    }
}
