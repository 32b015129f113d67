// Stand-in for the platform's data dictionary read from a dictionary index file: the index gives the dictionary's
// id (version, issuer, modality) and its object types; the attribute definitions are the standard ones (Data/dicom.dic).
using System.Collections.Generic;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class DataDictionary : StandardDataDictionary
    {
        private string version;
        private string issuer;
        private string modality;

        public DataDictionary()
            : base(Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(StandardDataDictionary).Assembly.Location), "Data"), "dicom.dic"))
        {
        }

        public override string DataDictionaryIdVersion { get { return version; } }
        public override string DataDictionaryIdIssuer { get { return issuer; } }
        public override string DataDictionaryIdModality { get { return modality; } }

        /// <summary>
        /// Reads the index file: "Version = ...", "Issuer = ...", "Modality = ..." lines give the id; the other lines
        /// are object types as in Data/objecttypes.txt.
        /// </summary>
        public virtual void LoadIndexFile(string path)
        {
            List<string> typeLines = new List<string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq < 0)
                {
                    typeLines.Add(line);
                    continue;
                }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "Version") version = value;
                else if (key == "Issuer") issuer = value;
                else if (key == "Modality") modality = value;
            }
            ReadObjectTypes(typeLines);
        }
    }
}
