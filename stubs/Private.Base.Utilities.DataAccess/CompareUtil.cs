// Stand-in for the platform's comparison of attribute values: scalars, arrays (element by element, then length) and data objects (attribute by attribute).
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class CompareUtil
    {
        public static CompareResult Compare(IComparable first, IComparable second)
        {
            if (first == null || second == null)
                return first == second ? CompareResult.Equal : (first == null ? CompareResult.IsSmaller : CompareResult.GreaterThan);
            int c = first is string ? string.CompareOrdinal((string)first, second as string) : first.CompareTo(second);
            return c == 0 ? CompareResult.Equal : (c < 0 ? CompareResult.IsSmaller : CompareResult.GreaterThan);
        }

        public static CompareResult Compare(Array first, Array second)
        {
            if (first == null || second == null)
                return first == second ? CompareResult.Equal : (first == null ? CompareResult.IsSmaller : CompareResult.GreaterThan);
            int n = Math.Min(first.Length, second.Length);
            for (int i = 0; i < n; i++)
            {
                object a = first.GetValue(i), b = second.GetValue(i);
                CompareResult r = a is IDataObject || b is IDataObject ? Compare((IDataObject)a, (IDataObject)b) : Compare(a as IComparable, b as IComparable);
                if (r != CompareResult.Equal) return r;
            }
            if (first.Length == second.Length) return CompareResult.Equal;
            return first.Length < second.Length ? CompareResult.IsSmaller : CompareResult.GreaterThan;
        }

        /// <summary>Equal when both hold the same tags with equal values; NotEqual otherwise.</summary>
        /// <summary>Equal when both objects have the same values (or both lack the attribute) under each tag; else NotEqual.</summary>
        public static CompareResult CompareObjectsOnTags(IDataObject first, IDataObject second, uint[] tags)
        {
            foreach (uint tag in tags)
            {
                IDataAttributeValue a = first.HasAttribute(tag) ? first.GetAttributeValue(tag) : null;
                IDataAttributeValue b = second.HasAttribute(tag) ? second.GetAttributeValue(tag) : null;
                if (a == null || b == null)
                {
                    if (a != b) return CompareResult.NotEqual;
                    continue;
                }
                if (a.Compare(b) != CompareResult.Equal) return CompareResult.NotEqual;
            }
            return CompareResult.Equal;
        }

        /// <summary>True when the person names are the same: per '^' component, ignoring case, surrounding spaces and empty trailing components.</summary>
        public static bool ComparePatientName(IDataAttributeValue first, IDataAttributeValue second)
        {
            return string.Equals(NormalizedName(DAIUtil.GetStringRepresentationOfValue(first)), NormalizedName(DAIUtil.GetStringRepresentationOfValue(second)), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizedName(string name)
        {
            if (name == null) return string.Empty;
            string[] parts = name.Split('^');
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            return string.Join("^", parts).TrimEnd('^');
        }

        public static CompareResult Compare(IDataObject first, IDataObject second)
        {
            if (first == null || second == null)
                return first == second ? CompareResult.Equal : (first == null ? CompareResult.IsSmaller : CompareResult.GreaterThan);
            if (ReferenceEquals(first, second)) return CompareResult.Equal;
            uint[] tags = first.AttributeTags;
            if (tags.Length != second.NumberOfAttributes) return CompareResult.NotEqual;
            foreach (uint tag in tags)
            {
                if (!second.HasAttribute(tag)) return CompareResult.NotEqual;
                IDataAttributeValue a = first.GetAttributeValue(tag), b = second.GetAttributeValue(tag);
                if (a == null || b == null)
                {
                    if (a != b) return CompareResult.NotEqual;
                    continue;
                }
                if (a.Compare(b) != CompareResult.Equal) return CompareResult.NotEqual;
            }
            return CompareResult.Equal;
        }
    }
}
