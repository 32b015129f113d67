// Stand-in for the platform's date-time utility: normalisation of DICOM DA and TM values written in the old ACR-NEMA form (yyyy.mm.dd, hh:mm:ss.frac), and a point in time written as a DICOM DT value.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public class DateTimeUtil
    {
        private readonly System.DateTime value;

        public DateTimeUtil(System.DateTime value)
        {
            this.value = value;
        }

        public static System.DateTime Now()
        {
            return System.DateTime.Now;
        }

        public DateTimeUtil AddSeconds(int seconds)
        {
            return new DateTimeUtil(value.AddSeconds(seconds));
        }

        /// <summary>The time as a DICOM DT value yyyyMMddHHmmss.</summary>
        public override string ToString()
        {
            return value.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>"yyyy.mm.dd" as "yyyymmdd"; other values (also ranges and null) as they are.</summary>
        public static string ConvertDate(string date)
        {
            if (date != null && date.Length == 10 && date[4] == '.' && date[7] == '.')
                return date.Substring(0, 4) + date.Substring(5, 2) + date.Substring(8, 2);
            return date;
        }

        /// <summary>"hh:mm[:ss[.frac]]" as "hhmm[ss[.frac]]"; other values as they are.</summary>
        public static string ConvertTime(string time)
        {
            if (time != null && time.Length >= 5 && time[2] == ':')
                return time.Replace(":", "");
            return time;
        }
    
        /// <summary>True for a DICOM DA value yyyymmdd that is a real calendar date.</summary>
        public static bool IsCorrectDate(string date)
        {
            System.DateTime d;
            return date != null && date.Length == 8 && System.DateTime.TryParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);
        }

        /// <summary>True for a DICOM TM value hh[mm[ss[.f{1,6}]]] within the day.</summary>
        public static bool IsCorrectTime(string time)
        {
            if (time == null) return false;
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(time, @"^(\d\d)((\d\d)((\d\d)(\.\d{1,6})?)?)?$");
            if (!m.Success) return false;
            return int.Parse(m.Groups[1].Value) < 24 && (m.Groups[3].Value == "" || int.Parse(m.Groups[3].Value) < 60) && (m.Groups[5].Value == "" || int.Parse(m.Groups[5].Value) < 61);
        }
        /// <summary>The current local time as yyyyMMddHHmmss.fff: the first 8 characters are a DICOM DA value, the rest a TM value.</summary>
        public static string NowInMilliSeconds()
        {
            return System.DateTime.Now.ToString("yyyyMMddHHmmss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
