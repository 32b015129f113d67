// Stand-in for the platform's number parsing of DICOM text values (IS, DS): invariant culture, surrounding spaces ignored.
using System;
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class Convert
    {
        public static int StringToInt(string value)
        {
            return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static long StringToLong(string value)
        {
            return long.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>A decimal string as an int, rounded to the nearest whole number; fails outside the int range.</summary>
        public static int StringOfDoubleToInt(string value)
        {
            double d = double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return checked((int)Math.Round(d, MidpointRounding.AwayFromZero));
        }

        /// <summary>The value as hexadecimal with at least the digits (upper case), with a "0x" prefix when asked.</summary>
        public static string ToHexString(int value, int digits, bool withPrefix)
        {
            string hex = value.ToString("X" + digits, System.Globalization.CultureInfo.InvariantCulture);
            return withPrefix ? "0x" + hex : hex;
        }
    }
}
