// Stand-in for the DICOM object toolkit's conversions: dictionary tags by number, and query filters from hierarchical ROIDs.
using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public static class DicomObjectConversionUtils
    {
        /// <summary>The dictionary tag of a tag number (VR "UN" when the standard dictionary does not know it).</summary>
        public static IDictTag GetUspDictionaryTag(uint tag)
        {
            StandardDataDictionary.Entry entry = StandardDataDictionary.Instance.Find(tag);
            return new DictTag(tag, entry == null ? "UN" : entry.VR, entry == null ? null : entry.Name);
        }

        /// <summary>The unique key of a level of the patient/study/series/instance hierarchy (PS3.4 C.6.1).</summary>
        public static uint IdentifyingTag(string type)
        {
            switch (type.ToUpperInvariant())
            {
                case "PATIENT": return 0x00100020u;
                case "STUDY": return 0x0020000Du;
                case "SERIES": return 0x0020000Eu;
                default: return 0x00080018u;
            }
        }

        /// <summary>
        /// A filter of the unique keys that a ROID "&lt;PATIENT&gt;id&lt;STUDY&gt;uid..." names; type becomes the type
        /// of its last level.
        /// </summary>
        public static DicomObject GetFilter(string roid, ref string type)
        {
            DicomObject filter = DicomObjectFactory.CreateDicomObject();
            int pos = 0;
            while (pos < roid.Length && roid[pos] == '<')
            {
                int close = roid.IndexOf('>', pos);
                if (close < 0) break;
                string level = roid.Substring(pos + 1, close - pos - 1);
                int next = roid.IndexOf('<', close + 1);
                string value = next < 0 ? roid.Substring(close + 1) : roid.Substring(close + 1, next - close - 1);
                filter.Set(GetUspDictionaryTag(IdentifyingTag(level)), value);
                type = level;
                pos = next < 0 ? roid.Length : next;
            }
            if (string.Equals(type, "ROOT", StringComparison.OrdinalIgnoreCase)) type = "ROOT";
            return filter;
        }
    }
}
