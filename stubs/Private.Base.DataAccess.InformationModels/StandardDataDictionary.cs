// Stand-in for the platform's standard DICOM data dictionary: every tag's VR, multiplicity and name, read from Data/dicom.dic (Debian dcmtk's dictionary) beside the assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class StandardDataDictionary : MarshalByRefObject, IDataDictionary, Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMDataDictionary, Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISopTypeMapping, Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IObjectMapping, Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IDataDictionaryModule
    {
        /// <summary>One dictionary line: tag (or tag range), VR, name and VM, with the representations derived from them.</summary>
        public sealed class Entry : IDataAttributeDefinition
        {
            internal ushort GroupLow, GroupHigh, ElementLow, ElementHigh;
            public uint Tag { get; internal set; }
            public string Name { get; internal set; }
            public string VR { get; internal set; }
            public string VM { get; internal set; }
            public int Representation { get; internal set; }
            public int DICOMRepresentation { get; internal set; }
            public int MinMultiplicity { get; internal set; }
            public int MaxMultiplicity { get; internal set; }
            public IList NestedObjectTypeDefinitions { get { return new ArrayList(); } }

            internal bool Covers(ushort group, ushort element)
            {
                return group >= GroupLow && group <= GroupHigh && element >= ElementLow && element <= ElementHigh;
            }

            public override string ToString() { return Tag.ToString("X8") + " " + VR + " " + Name + " " + VM; }
        }

        private static StandardDataDictionary instance;
        private static readonly object sync = new object();

        private readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
        private readonly List<Entry> ranges = new List<Entry>();
        private readonly DataAttributeDefinitionIndex index;
        private readonly Dictionary<string, DataObjectTypeDefinition> objectTypes = new Dictionary<string, DataObjectTypeDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The dictionary read from Data/dicom.dic beside the stand-in assembly.</summary>
        public static StandardDataDictionary Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        string dir = Path.GetDirectoryName(new Uri(typeof(StandardDataDictionary).Assembly.CodeBase).LocalPath);
                        instance = new StandardDataDictionary(Path.Combine(Path.Combine(dir, "Data"), "dicom.dic"));
                        instance.ReadPrivate(Path.Combine(Path.Combine(dir, "Data"), "private.dic"));
                        instance.ReadObjectTypes(Path.Combine(Path.Combine(dir, "Data"), "objecttypes.txt"));
                    }
                    return instance;
                }
            }
        }

        private static StandardDataDictionary rootModels;

        /// <summary>
        /// The dictionary of the query/retrieve root models: the standard one, with the additions of Data/querymodels.txt
        /// (the patient keys that the study root model queries at study level, PS3.4 C.6.2.1), its levels' text keys held as string arrays.
        /// </summary>
        public static StandardDataDictionary RootModels
        {
            get
            {
                lock (sync)
                {
                    if (rootModels == null)
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandardDataDictionary).Assembly.CodeBase).LocalPath), "Data");
                        rootModels = new StandardDataDictionary(Path.Combine(dir, "dicom.dic"));
                        rootModels.ReadPrivate(Path.Combine(dir, "private.dic"));
                        rootModels.ReadObjectTypes(Path.Combine(dir, "objecttypes.txt"));
                        rootModels.ReadObjectTypes(Path.Combine(dir, "querymodels.txt"));
                        // The text keys of the levels are held as string arrays: a key may be a wildcard pattern or a list of values.
                        foreach (string level in new[] { "PATIENT", "STUDY", "SERIES", "IMAGE" })
                            foreach (Entry entry in rootModels.GetObjectTypeDefinition(level).AttributeDefinitions)
                                if (Array.IndexOf(new[] { "AE", "CS", "LO", "PN", "SH" }, entry.VR) >= 0) entry.Representation = 16;
                    }
                    return rootModels;
                }
            }
        }

        private static StandardDataDictionary mediaInstance;

        /// <summary>The dictionary of DICOM media: the standard one (with the private attributes) whose patient, study, series and instance types are the
        /// directory record types of a DICOMDIR (Data/dicomdirrecords.txt, read after objecttypes.txt).</summary>
        public static StandardDataDictionary MediaInstance
        {
            get
            {
                lock (sync)
                {
                    if (mediaInstance == null)
                    {
                        string dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandardDataDictionary).Assembly.CodeBase).LocalPath), "Data");
                        mediaInstance = new StandardDataDictionary(Path.Combine(dir, "dicom.dic"));
                        mediaInstance.ReadPrivate(Path.Combine(dir, "private.dic"));
                        mediaInstance.ReadObjectTypes(Path.Combine(dir, "objecttypes.txt"));
                        mediaInstance.ReadObjectTypes(Path.Combine(dir, "dicomdirrecords.txt"));
                    }
                    return mediaInstance;
                }
            }
        }

        public StandardDataDictionary(string path)
        {
            index = new DataAttributeDefinitionIndex(this);
            // The platform's own attributes (its private group) follow the standard ones, from platform.dic beside them.
            string platform = Path.Combine(Path.GetDirectoryName(path), "platform.dic");
            List<string> lines = new List<string>(File.ReadAllLines(path));
            if (File.Exists(platform)) lines.AddRange(File.ReadAllLines(platform));
            foreach (string line in lines)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('\t');
                if (f.Length < 4) continue;
                Entry e = Parse(f[0], f[1], f[2], f[3]);
                if (e == null) continue;
                if (e.GroupLow == e.GroupHigh && e.ElementLow == e.ElementHigh) entries[e.Tag] = e;
                else ranges.Add(e);
            }
        }

        /// <summary>The private creator string of each private block, by the tag of its creator element (gggg,00bb).</summary>
        private readonly Dictionary<uint, string> privateCreators = new Dictionary<uint, string>();

        /// <summary>Reads private attributes (dicom.dic lines) and "creator TAB (gggg,00bb) TAB NAME" lines of private creators.</summary>
        public void ReadPrivate(string path)
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('\t');
                if (f[0] == "creator" && f.Length >= 3)
                {
                    privateCreators[uint.Parse(f[1].Trim('(', ')').Replace(",", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture)] = f[2];
                    continue;
                }
                if (f.Length < 4) continue;
                Entry e = Parse(f[0], f[1], f[2], f[3]);
                if (e != null) entries[e.Tag] = e;
            }
        }

        /// <summary>Reads object types: "Type" or "Type : Super" lines, each followed by "(gggg,eeee) mandatoriness" lines.</summary>
        public void ReadObjectTypes(string path)
        {
            if (!File.Exists(path)) return;
            ReadObjectTypes(File.ReadAllLines(path));
        }

        /// <summary>Reads object types from lines of the form ReadObjectTypes(path) reads.</summary>
        public void ReadObjectTypes(IEnumerable<string> lines)
        {
            DataObjectTypeDefinition current = null;
            Dictionary<DataObjectTypeDefinition, string> supers = new Dictionary<DataObjectTypeDefinition, string>();
            Dictionary<DataObjectTypeDefinition, string> parents = new Dictionary<DataObjectTypeDefinition, string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '(')
                {
                    string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    uint tag = uint.Parse(f[0].Trim('(', ')').Replace(",", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    Entry entry = Find(tag);
                    if (current != null && entry != null) current.Add(entry, f.Length > 1 ? int.Parse(f[1], CultureInfo.InvariantCulture) : 4);
                    continue;
                }
                // "Type +" names more attributes of a type defined before.
                if (line.EndsWith(" +") && objectTypes.TryGetValue(line.TrimEnd('+', ' '), out current)) continue;
                string[] parts = line.Split(':');
                string[] nameAndParent = parts[0].Split(new[] { " in " }, StringSplitOptions.None);
                current = new DataObjectTypeDefinition(nameAndParent[0].Trim());
                objectTypes[current.Name] = current;
                if (parts.Length > 1) supers[current] = parts[1].Trim();
                if (nameAndParent.Length > 1) parents[current] = nameAndParent[1].Trim();
            }
            foreach (KeyValuePair<DataObjectTypeDefinition, string> pair in supers)
            {
                DataObjectTypeDefinition super;
                if (objectTypes.TryGetValue(pair.Value, out super)) pair.Key.Super = super;
            }
            foreach (KeyValuePair<DataObjectTypeDefinition, string> pair in parents)
            {
                DataObjectTypeDefinition parent;
                if (!objectTypes.TryGetValue(pair.Value, out parent)) continue;
                pair.Key.Parent = parent;
                parent.AddChild(pair.Key);
            }
        }

        /// <summary>An attribute definition from its dictionary line's fields ("(gggg,eeee)", VR, name, VM); null when the tag does not parse.</summary>
        protected static Entry ParseDefinition(string tag, string vr, string name, string vm)
        {
            return Parse(tag, vr, name, vm);
        }

        private static Entry Parse(string tag, string vr, string name, string vm)
        {
            string[] ge = tag.Trim('(', ')').Split(',');
            if (ge.Length != 2) return null;
            Entry e = new Entry();
            if (!ParseRange(ge[0], out e.GroupLow, out e.GroupHigh) || !ParseRange(ge[1], out e.ElementLow, out e.ElementHigh)) return null;
            e.Tag = ((uint)e.GroupLow << 16) | e.ElementLow;
            e.Name = name;
            e.VR = StandardVR(vr);
            e.VM = vm;
            int min, max;
            ParseVM(vm, out min, out max);
            e.MinMultiplicity = min;
            e.MaxMultiplicity = max;
            e.DICOMRepresentation = DicomValueRepresentationStrings.IndexOf(e.VR);
            e.Representation = PlatformRepresentation(e.VR, max);
            // Pixel, float pixel, double float pixel and waveform data are held as bulk data.
            if (e.Tag == 0x7FE00010u || e.Tag == 0x7FE00008u || e.Tag == 0x7FE00009u || e.Tag == 0x54001010u) e.Representation = 21;
            return e;
        }

        private static bool ParseRange(string text, out ushort low, out ushort high)
        {
            string[] parts = text.Split('-');
            low = high = 0;
            if (!ushort.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out low)) return false;
            high = low;
            return parts.Length == 1 || ushort.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out high);
        }

        private static void ParseVM(string vm, out int min, out int max)
        {
            string[] parts = vm.Split('-');
            min = 1;
            int.TryParse(parts[0], out min);
            string last = parts[parts.Length - 1];
            if (last.EndsWith("n")) max = int.MaxValue;
            else if (!int.TryParse(last, out max)) max = min;
        }

        /// <summary>The VR of the standard's table that a dictionary VR is held as (the ambiguous and newer VRs map to an older one).</summary>
        public static string StandardVR(string vr)
        {
            switch (vr)
            {
                case "xs": return "US";
                case "ox": case "OF": case "OD": case "OL": case "OV": case "SV": case "UV": return "OB";
                // Pixel data as OW: its VR in implicit VR (PS3.5 A.1), and native data of more than 8 bits allocated is OW.
                case "lt": case "px": return "OW";
                case "up": return "UL";
                case "na": return "UN";
                case "UC": return "LO";
                case "UR": return "UT";
                default: return vr;
            }
        }

        /// <summary>The platform representation (RepresentationTypeEnum code) that holds values of the VR.</summary>
        public static int PlatformRepresentation(string vr, int maxMultiplicity)
        {
            bool single = maxMultiplicity == 1;
            switch (vr)
            {
                case "SS": return single ? 1 : 2;
                case "US": return single ? 3 : 4;
                case "SL": return single ? 5 : 6;
                case "UL": case "AT": return single ? 7 : 8;
                case "FL": return single ? 11 : 12;
                case "FD": case "DS": return single ? 13 : 14;
                case "IS": return single ? 5 : 6;
                case "SQ": return 20;
                case "OW": return 4;
                case "OB": case "UN": return 0;
                default: return single ? 15 : 16;
            }
        }

        /// <summary>The entry of the tag (an exact entry first, else a range covering it), or null.</summary>
        public Entry Find(uint tag)
        {
            Entry e;
            if (entries.TryGetValue(tag, out e)) return e;
            ushort g = (ushort)(tag >> 16), el = (ushort)tag;
            foreach (Entry r in ranges)
                if (r.Covers(g, el)) return r;
            return null;
        }

        public virtual string DataDictionaryIdVersion { get { return "DICOM"; } }
        public virtual string DataDictionaryIdIssuer { get { return "DICOM"; } }
        public virtual string DataDictionaryIdModality { get { return null; } }
        public virtual bool HasAttributeDefinition(uint tag) { return Find(tag) != null; }
        public virtual IDataAttributeDefinition get_AttributeDefinition(uint tag) { return Find(tag); }
        public virtual dynamic AttributeDefinition { get { return index; } }
        public virtual bool HasObjectTypeDefinition(string dataObjectType) { return dataObjectType != null && objectTypes.ContainsKey(dataObjectType); }

        /// <summary>Instances of the storage SOP classes (PS3.4 annex B, UIDs below 1.2.840.10008.5.1.4.1.1) are of type IMAGE,
        /// in the media dictionary an encapsulated document (1.2.840.10008.5.1.4.1.1.104.x) of its directory record type ENCAP DOC
        /// (PS3.3 F.5.33); other SOP classes have no type here.</summary>
        public virtual string SopClassUIDToDataObjectType(string sopClassUID)
        {
            if (this == mediaInstance && sopClassUID != null && sopClassUID.Trim().StartsWith("1.2.840.10008.5.1.4.1.1.104.", StringComparison.Ordinal)) return "ENCAP DOC";
            return sopClassUID != null && sopClassUID.Trim().StartsWith("1.2.840.10008.5.1.4.1.1.", StringComparison.Ordinal) ? "IMAGE" : null;
        }

        /// <summary>The standard dictionary keeps no table of SOP classes per type: none are known.</summary>
        public virtual string[] DataObjectTypeToSopClassUID(string dataObjectType)
        {
            return null;
        }

        public virtual IDataObjectTypeDefinition GetObjectTypeDefinition(string dataObjectType)
        {
            DataObjectTypeDefinition definition;
            return dataObjectType != null && objectTypes.TryGetValue(dataObjectType, out definition) ? definition : null;
        }

        public virtual IList AllObjectTypeDefinitions { get { return new ArrayList(objectTypes.Values); } }

        /// <summary>The block (creator element) the dictionary gives a known private creator of the group, or -1 (the caller places the block).</summary>
        public int GetReallocationElement(int group, int element, string recognitionCodeName)
        {
            foreach (KeyValuePair<uint, string> creator in privateCreators)
                if ((int)(creator.Key >> 16) == group && creator.Value == (recognitionCodeName ?? "").Trim())
                    return (int)(creator.Key & 0xFFu);
            return -1;
        }

        /// <summary>The private creator string of the block whose creator element is groupSlot, or null.</summary>
        public string GetRecognitionCodeString(uint groupSlot)
        {
            string name;
            return privateCreators.TryGetValue(groupSlot, out name) ? name : null;
        }

        /// <summary>
        /// The level object types of a query/retrieve model (PS3.4 C.6): patient root PATIENT to
        /// IMAGE, study root STUDY to IMAGE, patient/study only PATIENT and STUDY; none for other
        /// SOP classes.
        /// </summary>
        public virtual IList GetObjectTypesForSOP(string sopClassUID)
        {
            string[] levels;
            if (sopClassUID != null && sopClassUID.StartsWith("1.2.840.10008.5.1.4.1.2.1."))
                levels = new[] { "PATIENT", "STUDY", "SERIES", "IMAGE" };
            else if (sopClassUID != null && sopClassUID.StartsWith("1.2.840.10008.5.1.4.1.2.2."))
                levels = new[] { "STUDY", "SERIES", "IMAGE" };
            else if (sopClassUID != null && sopClassUID.StartsWith("1.2.840.10008.5.1.4.1.2.3."))
                levels = new[] { "PATIENT", "STUDY" };
            else if (sopClassUID == "1.2.840.10008.5.1.4.31")   // modality worklist
                levels = new[] { "WORKLISTPATIENT" };
            else
                levels = new string[0];
            ArrayList types = new ArrayList();
            foreach (string level in levels)
                if (HasObjectTypeDefinition(level))
                    types.Add(new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.StringAttributeValue(level));
            return types;
        }

        /// <summary>
        /// The types a received C-FIND request of the SOP class is read as (DICOMFindSCP): the level types, but the study
        /// root model's levels as its own types where the dictionary has them (FindStudyRoot_STUDY ... of Data/querymodels.txt,
        /// the names the query SCP controller takes for a study-root query). The SCU and the move SCP map a model to the level
        /// types through IObjectMapping.
        /// </summary>
        IList IDataDictionary.GetObjectTypesForSOP(string sopClassUID)
        {
            IList types = GetObjectTypesForSOP(sopClassUID);
            for (int i = 0; i < types.Count && sopClassUID.StartsWith("1.2.840.10008.5.1.4.1.2.2."); i++)
                if (HasObjectTypeDefinition("FindStudyRoot_" + ((IString)types[i]).Value))
                    types[i] = new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.StringAttributeValue("FindStudyRoot_" + ((IString)types[i]).Value);
            return types;
        }

        /// <summary>The object-type files define types by their attributes, not by modules (PS3.3): no module is mandatory for a type here.</summary>
        public virtual bool IsModuleMandatory(string moduleName, string objectType) { return false; }
    }
}
