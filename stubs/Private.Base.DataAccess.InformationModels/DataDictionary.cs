// Stand-in for the platform's data dictionary read from a dictionary index file: the index gives the dictionary's
// id (version, issuer, modality), its object types and the object type of each SOP class it names; the attribute
// definitions are the standard ones (Data/dicom.dic) unless the index defines the attribute itself.
using System.Collections.Generic;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class DataDictionary : StandardDataDictionary
    {
        private string version;
        private string issuer;
        private string modality;
        private readonly Dictionary<string, string> sopTypes = new Dictionary<string, string>();
        private readonly Dictionary<uint, Entry> ownDefinitions = new Dictionary<uint, Entry>();

        public DataDictionary()
            : base(Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(StandardDataDictionary).Assembly.Location), "Data"), "dicom.dic"))
        {
        }

        public override string DataDictionaryIdVersion { get { return version; } }
        public override string DataDictionaryIdIssuer { get { return issuer; } }
        public override string DataDictionaryIdModality { get { return modality; } }

        /// <summary>
        /// Reads the index file: "Version = ...", "Issuer = ...", "Modality = ..." lines give the id, "Attribute = ..."
        /// lines attribute definitions of this dictionary, "SopClass = UID TYPE" lines a SOP class's type; the other lines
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
                else if (key == "Attribute")
                {
                    // "Attribute = (gggg,eeee) VR VM NAME": the dictionary's own definition of the attribute.
                    string[] f = value.Split(new[] { ' ', '\t' }, 4, System.StringSplitOptions.RemoveEmptyEntries);
                    Entry entry = f.Length == 4 ? ParseDefinition(f[0], f[1], f[3], f[2]) : null;
                    if (entry != null) ownDefinitions[entry.Tag] = entry;
                }
                else if (key == "SopClass")
                {
                    string[] uidAndType = value.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (uidAndType.Length == 2) sopTypes[uidAndType[0]] = uidAndType[1];
                }
            }
            ReadObjectTypes(typeLines);
        }

        public override Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataAttributeDefinition get_AttributeDefinition(uint tag)
        {
            Entry entry;
            return ownDefinitions.TryGetValue(tag, out entry) ? entry : base.get_AttributeDefinition(tag);
        }

        /// <summary>The type the index maps the SOP class to; without "SopClass" lines, the standard dictionary's answer.</summary>
        public override string SopClassUIDToDataObjectType(string sopClassUID)
        {
            if (sopTypes.Count == 0) return base.SopClassUIDToDataObjectType(sopClassUID);
            string type;
            return sopClassUID != null && sopTypes.TryGetValue(sopClassUID.Trim(), out type) ? type : null;
        }

        /// <summary>The SOP classes the index maps to the type or to a type derived from it; null when none.</summary>
        public override string[] DataObjectTypeToSopClassUID(string dataObjectType)
        {
            if (sopTypes.Count == 0) return base.DataObjectTypeToSopClassUID(dataObjectType);
            List<string> uids = new List<string>();
            foreach (KeyValuePair<string, string> pair in sopTypes)
                for (Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition t = GetObjectTypeDefinition(pair.Value); t != null; t = t.Super)
                    if (string.Equals(t.Name, dataObjectType, System.StringComparison.OrdinalIgnoreCase)) { uids.Add(pair.Key); break; }
            return uids.Count == 0 ? null : uids.ToArray();
        }
    }
}
