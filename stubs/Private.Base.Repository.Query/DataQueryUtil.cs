// Stand-in for the platform's query helpers: printing a result and mapping examination tags.
using System.Collections;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public static class DataQueryUtil
    {
        /// <summary>"n objects" and, with details, one line per object (its type and text, cut at maxLength), after the optional title and query text.</summary>
        public static string GetStringResult(string title, string query, bool details, IList result, int maxLength)
        {
            StringBuilder text = new StringBuilder();
            if (title != null) text.Append(title).Append(' ');
            if (query != null) text.Append(query).Append(' ');
            text.Append(result == null ? 0 : result.Count).Append(" objects");
            if (details && result != null)
                foreach (object item in result)
                {
                    string line = (item is IDataObject ? ((IDataObject)item).Type + " " : "") + item;
                    text.AppendLine().Append(line.Length > maxLength ? line.Substring(0, maxLength) : line);
                }
            return text.ToString();
        }

        /// <summary>The tag an examination attribute is sorted on: examinations are pseudo objects kept on the DICOM levels, so their attributes keep their DICOM tags.</summary>
        public static uint ConvertExaminationTag(uint tag)
        {
            return tag;
        }
    }
}
