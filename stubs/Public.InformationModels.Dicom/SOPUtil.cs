// Stand-in for the platform's SOP class information model: the name of a SOP class UID, read from Data/sopclasses.txt (UID TAB name, from PS3.6 annex A).
using System;
using System.Collections.Generic;
using System.IO;

namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class SOPUtil
    {
        private static Dictionary<string, string> names;

        private static Dictionary<string, string> Names
        {
            get
            {
                if (names == null)
                {
                    var table = new Dictionary<string, string>();
                    string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SOPUtil).Assembly.CodeBase).LocalPath), "Data", "sopclasses.txt");
                    if (File.Exists(file))
                    {
                        foreach (string line in File.ReadAllLines(file))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0 && !line.StartsWith("#"))
                                table[line.Substring(0, tab).Trim()] = line.Substring(tab + 1).Trim();
                        }
                    }
                    names = table;
                }
                return names;
            }
        }

        /// <summary>The SOP class name of a UID, or the UID itself when it is not known.</summary>
        public static string SopToName(string sopClassUID)
        {
            string name;
            return sopClassUID != null && Names.TryGetValue(sopClassUID, out name) ? name : sopClassUID;
        }
    
        /// <summary>The SOP class UIDs of the table.</summary>
        internal static ICollection<string> SopClassUIDs { get { return Names.Keys; } }
    }
}
