// Stand-in for the platform's parser of one DICOM decimal (DS/IS) text value; surrounding spaces are ignored.
using System.Globalization;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Streamer
{
    public class SimpleStringParser
    {
        private readonly string text;

        public SimpleStringParser(string text) { this.text = text; }

        /// <summary>The value as a double; fails on text that is no decimal number.</summary>
        public double GetDouble()
        {
            double value;
            if (text == null || !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new FailException("Not a decimal string: '" + text + "'");
            return value;
        }
    }
}
