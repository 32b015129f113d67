// Stand-in for the platform's wildcard matcher of names: '*' any run of characters, '?' one character, letters compared without case.
using System.Text.RegularExpressions;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public class Match
    {
        private readonly Regex regex;

        public Match(string wildCardString)
        {
            WildCardString = wildCardString;
            regex = new Regex("^" + Regex.Escape(wildCardString).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public string WildCardString { get; private set; }

        public bool Matches(string name)
        {
            return name != null && regex.IsMatch(name);
        }
    }
}
