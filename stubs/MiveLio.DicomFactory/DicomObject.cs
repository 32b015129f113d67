// Stand-in for the DICOM object library's DICOM object: values by tag (text as string[], numbers as typed arrays, OB/OW bytes as byte[], sequences as DicomObject[]), with each element's VR.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zentevik.MiveLio.DicomFactory
{
    public class DicomObject
    {
        private readonly SortedDictionary<uint, Array> values = new SortedDictionary<uint, Array>();
        private readonly Dictionary<uint, string> vrs = new Dictionary<uint, string>();

        public IList<uint> Tags { get { return new List<uint>(values.Keys); } }

        public bool Contains(IDictTag tag) { return tag != null && values.ContainsKey(tag.Tag); }

        public bool Contains(uint tag) { return values.ContainsKey(tag); }

        public string GetVR(uint tag) { string vr; return vrs.TryGetValue(tag, out vr) ? vr : null; }

        /// <summary>The values of the tag as stored, or null.</summary>
        public Array GetValues(uint tag) { Array a; return values.TryGetValue(tag, out a) ? a : null; }

        public void SetValues(uint tag, string vr, Array newValues)
        {
            if (newValues == null) { Remove(tag); return; }
            values[tag] = newValues;
            vrs[tag] = vr;
        }

        public void Remove(uint tag) { values.Remove(tag); vrs.Remove(tag); }

        /// <summary>The value of the tag: text joined with '\', a single number as itself, bytes and sequences as arrays; null when absent.</summary>
        public object Get(IDictTag tag)
        {
            Array a = tag == null ? null : GetValues(tag.Tag);
            if (a == null) return null;
            if (a is string[]) return string.Join("\\", (string[])a);
            if (a is byte[] || a is DicomObject[]) return a;
            return a.Length == 1 ? a.GetValue(0) : a;
        }

        public bool Get(IDictTag tag, ref string value)
        {
            object o = Get(tag);
            if (o == null) return false;
            value = o is Array ? string.Join("\\", ToStrings((Array)o)) : Convert.ToString(o, CultureInfo.InvariantCulture);
            return true;
        }

        public bool Get(IDictTag tag, ref int value)
        {
            Array a = tag == null ? null : GetValues(tag.Tag);
            if (a == null || a.Length == 0) return false;
            object first = a.GetValue(0);
            if (first is string)
            {
                int parsed;
                if (!int.TryParse(((string)first).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
                value = parsed;
            }
            else value = Convert.ToInt32(first, CultureInfo.InvariantCulture);
            return true;
        }

        public bool Get(IDictTag tag, ref byte[] value)
        {
            Array a = tag == null ? null : GetValues(tag.Tag);
            if (a == null) return false;
            byte[] bytes = a as byte[];
            if (bytes == null)
            {
                bytes = new byte[Buffer.ByteLength(a)];
                Buffer.BlockCopy(a, 0, bytes, 0, bytes.Length);
            }
            value = bytes;
            return true;
        }

        public void Set(IDictTag tag, string value) { SetValues(tag.Tag, tag.VR, value == null ? null : value.Split('\\')); }

        public void Set(IDictTag tag, byte[] value) { SetValues(tag.Tag, tag.VR, value); }

        /// <summary>A copy of the object; nested sequences are copied too.</summary>
        public DicomObject Clone()
        {
            DicomObject copy = new DicomObject();
            foreach (KeyValuePair<uint, Array> pair in values)
            {
                Array a = pair.Value;
                DicomObject[] items = a as DicomObject[];
                if (items != null)
                {
                    DicomObject[] itemCopies = new DicomObject[items.Length];
                    for (int i = 0; i < items.Length; i++) itemCopies[i] = items[i].Clone();
                    a = itemCopies;
                }
                else a = (Array)a.Clone();
                copy.SetValues(pair.Key, vrs[pair.Key], a);
            }
            return copy;
        }

        private static string[] ToStrings(Array a)
        {
            string[] s = new string[a.Length];
            for (int i = 0; i < a.Length; i++) s[i] = Convert.ToString(a.GetValue(i), CultureInfo.InvariantCulture);
            return s;
        }
    }
}
