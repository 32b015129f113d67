using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The start's config file, read line by line:
    ///   broker CONTEXT[,CONTEXT...] ALIAS = CLASS   a broker registration (Factory uses context DEFAULT)
    ///   wall SECTION.KEY = VALUE                a setting
    ///   log EVENT = on|off                      switches one log event ("log * = on" sets the default)
    ///   repository NAME ... end                 a repository: a data object of "TAG = VALUE" lines
    ///                                           (hex tag, values split on '\'), and "plugin CONTEXT = ALIAS[, LOCATION]"
    ///                                           lines that become the items of its plug-in reference sequence.
    ///                                           A "TAG/TAG... = VALUE" line sets a value in nested data objects,
    ///                                           "TAG[TYPE]/TAG... = VALUE" one in the item of that type of a data-object array;
    ///                                           a first line "type = NAME" gives it a type; a "broker CONTEXT ALIAS = CLASS"
    ///                                           line is registered when a job takes the repository (Repository).
    /// '#' starts a comment. ${VAR} or ${VAR:-DEFAULT} in a value is replaced by the environment variable VAR.
    /// </summary>
    public class HostConfig
    {
        public const uint PluginReferencesTag = 805377201u;
        public const uint PluginContextTag = 805377202u;
        public const uint PluginAliasNameTag = 805377203u;
        public const uint ObjectLocationTag = 805377263u;

        public readonly Dictionary<string, IDataObject> Repositories = new Dictionary<string, IDataObject>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> repositoryBrokerLines = new List<string[]>();

        public static HostConfig Load(string path)
        {
            var config = new HostConfig();
            DataObject repository = null;
            string repositoryName = null;
            List<IDataObject> plugins = null;
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                if (repository != null)
                {
                    if (line == "end")
                    {
                        if (plugins.Count > 0) repository.SetDataObject(PluginReferencesTag, 0, 0, plugins.ToArray());
                        repository = null;
                        continue;
                    }
                    string key, value;
                    Split(line, lineNo, out key, out value);
                    if (key.StartsWith("plugin ", StringComparison.Ordinal))
                    {
                        var item = new DataObject("DEFAULT");
                        item.SetString(PluginContextTag, 0, 0, new[] { key.Substring(7).Trim() });
                        int comma = value.IndexOf(',');
                        item.SetString(PluginAliasNameTag, 0, 0, new[] { (comma < 0 ? value : value.Substring(0, comma)).Trim() });
                        if (comma >= 0) item.SetString(ObjectLocationTag, 0, 0, new[] { value.Substring(comma + 1).Trim() });
                        plugins.Add(item);
                    }
                    else if (key.StartsWith("broker ", StringComparison.Ordinal))
                    {
                        string[] parts = key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        config.repositoryBrokerLines.Add(new[] { repositoryName, parts[1], parts[2], value });
                    }
                    else if (key == "type")
                    {
                        // "type = NAME" (first in the block) gives the repository definition its type.
                        repository.Init(value);
                    }
                    else
                    {
                        SetValue(repository, key, value, lineNo);
                    }
                    continue;
                }
                if (line.StartsWith("repository ", StringComparison.Ordinal))
                {
                    repository = new DataObject("DEFAULT");
                    repositoryName = line.Substring(11).Trim();
                    // A second block of a repository adds to the first.
                    IDataObject earlier;
                    if (config.Repositories.TryGetValue(line.Substring(11).Trim(), out earlier)) repository = (DataObject)earlier;
                    plugins = new List<IDataObject>();
                    config.Repositories[line.Substring(11).Trim()] = repository;
                    // The platform's configuration access layer knows each repository by its name.
                    ConfigurationAccessLayer.Instance.SetRepositoryDefinition(line.Substring(11).Trim(), repository);
                    // The repository named System is this node: the configuration access layer's local system.
                    if (line.Substring(11).Trim() == "System")
                        ConfigurationAccessLayer.Instance.LocalSystem = ConfigurationAccessLayer.Instance.LocalDICOMNetworkRepository = repository;
                    continue;
                }
                string k, v;
                Split(line, lineNo, out k, out v);
                string[] words = k.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "broker" && words.Length == 3)
                {
                    foreach (string context in words[1].Split(','))
                        Broker.Register(context, words[2], v);
                }
                else if (words[0] == "wall" && words.Length == 2 && words[1].Contains("."))
                {
                    int dot = words[1].LastIndexOf('.');
                    Wall.Set(words[1].Substring(0, dot), words[1].Substring(dot + 1), v);
                }
                else if (words[0] == "log" && words.Length == 2)
                {
                    bool on = v.Equals("on", StringComparison.OrdinalIgnoreCase);
                    if (words[1] == "*") Log.DefaultOn = on;
                    else if (words[1] == "debug") Log.DebugOn = on;
                    else Log.Switch(words[1], on);
                }
                else
                {
                    throw new FormatException(path + ":" + lineNo + ": unknown line '" + line + "'");
                }
            }
            if (repository != null) throw new FormatException(path + ": repository without 'end'");
            return config;
        }

        private static void Split(string line, int lineNo, out string key, out string value)
        {
            int eq = line.IndexOf('=');
            if (eq < 0) throw new FormatException("line " + lineNo + ": 'key = value' expected");
            key = line.Substring(0, eq).Trim();
            value = Expand(line.Substring(eq + 1).Trim());
        }

        private static string Expand(string value)
        {
            int start;
            while ((start = value.IndexOf("${", StringComparison.Ordinal)) >= 0)
            {
                int end = value.IndexOf('}', start);
                if (end < 0) break;
                string name = value.Substring(start + 2, end - start - 2), fallback = "";
                int dash = name.IndexOf(":-", StringComparison.Ordinal);
                if (dash >= 0) { fallback = name.Substring(dash + 2); name = name.Substring(0, dash); }
                string found = Environment.GetEnvironmentVariable(name);
                value = value.Substring(0, start) + (string.IsNullOrEmpty(found) ? fallback : found) + value.Substring(end + 1);
            }
            return value;
        }

        public static uint ParseTag(string text, int lineNo)
        {
            string hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            uint tag;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tag))
                throw new FormatException("line " + lineNo + ": hex tag expected, not '" + text + "'");
            return tag;
        }

        /// <summary>Reads a data object (in-params) from a file of "TAG = VALUE" lines; a line "type = NAME" gives its type.</summary>
        public static IDataObject LoadDataObject(string path)
        {
            var dataObject = new DataObject("DEFAULT");
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string key, value;
                Split(line, lineNo, out key, out value);
                if (key == "type") dataObject.Init(value);
                else SetValue(dataObject, key, value, lineNo);
            }
            return dataObject;
        }

        /// <summary>Sets "TAG = A\\B" as strings, "TAG us = N" / "TAG ul = N" as one UInt16 / UInt32, "TAG int32 = A\\B" as Int32 values (hex or decimal), "TAG roid = A\\B" as object ids.</summary>
        private static void SetValue(IDataObject dataObject, string key, string value, int lineNo)
        {
            // "TAG/TAG... = VALUE": the value of a data object nested under the first tag (made when absent).
            int slash = key.IndexOf('/');
            int bracket = key.IndexOf('[');
            if (slash > 0 && bracket > 0 && bracket < slash)
            {
                // "TAG[TYPE]/TAG... = VALUE": the value of the item of that type in the data-object array under TAG (made when absent).
                uint arrayTag = ParseTag(key.Substring(0, bracket), lineNo);
                string itemType = key.Substring(bracket + 1, key.IndexOf(']') - bracket - 1);
                var items = new List<IDataObject>(DAIUtil.GetDataObjectArrayValue(dataObject, arrayTag) ?? new IDataObject[0]);
                IDataObject item = items.Find(i => i.Type == itemType);
                if (item == null)
                {
                    items.Add(item = new DataObject("DEFAULT"));
                    item.Init(itemType);
                    DAIUtil.SetDataObjectArrayValue(dataObject, arrayTag, items.ToArray());
                }
                SetValue(item, key.Substring(slash + 1), value, lineNo);
                return;
            }
            if (slash > 0)
            {
                uint outer = ParseTag(key.Substring(0, slash), lineNo);
                IDataObject nested = DAIUtil.GetDataObjectValue(dataObject, outer);
                if (nested == null)
                {
                    nested = new DataObject("DEFAULT");
                    DAIUtil.SetDataObjectValue(dataObject, outer, nested);
                }
                SetValue(nested, key.Substring(slash + 1), value, lineNo);
                return;
            }
            string[] parts = key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            uint tag = ParseTag(parts[0], lineNo);
            string type = parts.Length > 1 ? parts[1] : "string";
            string[] values = value.Split('\\');
            if (type == "us")
                DAIUtil.SetUInt16Value(dataObject, tag, (ushort)ParseNumber(values[0]));
            else if (type == "ul")
                dataObject.SetUInt32(tag, 7, -1, new[] { (uint)ParseNumber(values[0]) });
            else if (type == "roid")
                dataObject.SetDataROID(tag, 18, -1, values);
            else if (type == "int32")
                dataObject.SetInt32(tag, 6, -1, Array.ConvertAll(values, v => (int)ParseNumber(v)));
            else
                dataObject.SetString(tag, 15, -1, values);
        }

        /// <summary>Sets one "TAG[/TAG...] = VALUE" (as a repository line) on the data object: an in-param given on the command line.</summary>
        public static void Assign(IDataObject dataObject, string assignment)
        {
            string key, value;
            Split(assignment, 0, out key, out value);
            SetValue(dataObject, key, value, 0);
        }

        private static long ParseNumber(string text)
        {
            text = text.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(text, CultureInfo.InvariantCulture);
        }

        public IDataObject Repository(string name)
        {
            IDataObject repository;
            if (!Repositories.TryGetValue(name, out repository)) throw new ArgumentException("No repository '" + name + "' in the config");
            foreach (string[] line in repositoryBrokerLines)
                if (string.Equals(line[0], name, StringComparison.OrdinalIgnoreCase)) Broker.Register(line[1], line[2], line[3]);
            return repository;
        }
    }
}
