// Stand-in for the platform's normalisation of DICOM DA and TM values written in the old ACR-NEMA form (yyyy.mm.dd, hh:mm:ss.frac).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DateTimeUtil
    {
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
    }
}
