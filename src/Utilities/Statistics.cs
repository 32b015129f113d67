/*
 * Counts data-access operations for the Connectivity layer and reports them as text through a
 * cockpit info provider published from the static constructor. The outer class keeps twelve global
 * counters that callers raise through the Count methods. When the Wall setting
 * Connectivity/ObjectTypeStatistics is true (default false), several of those methods also forward
 * to ObjectTypeStatistics, which keeps similar counts per object type plus per-attribute access
 * counts. StatisticsInfo builds the report, adding the per-type section only when details are
 * asked for, and Reset clears global and per-type data together. The setting is read once, so
 * later changes to it do not take effect in a running process.
 */
#region Using directives.

using System.Collections.Generic;
using System;
using System.Text;

using Zentevik.EvvaVex.Private.Interfaces.Utilities.Metrics;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Metrics;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;

#endregion Using directives.

#region C# Compiler directives

// mandatory due to CAVS code scan remediation
// please see CAVS 161 - Exception Representing Caught but Serious Error
// 1. Generic Exceptions should never be thrown or Caught. CAVS rule 1032 & CAVS rule 2240 
#pragma warning disable 2243, 2240

#endregion C# Compiler directives

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// All members are static; the static constructor runs before the first use of any of them.
    /// </summary>
    internal sealed class Statistics
    {
        /// <summary>
        /// One instance per object type name, held in a static case-insensitive map; its counters
        /// fill only while per-type statistics are switched on.
        /// </summary>
        private sealed class ObjectTypeStatistics
        {
            private static IDataDictionary completeMultiDictionary = null;
            /// <summary>
            /// Loads the dictionary from DAIDictionaryUtil on first read and keeps it; a null
            /// result is fetched again on the next read.
            /// </summary>
            private static IDataDictionary CompleteMultiDictionary
            {
                get
                {
                    if (completeMultiDictionary == null)
                    {
                        completeMultiDictionary = DAIDictionaryUtil.CompleteMultiDictionaryFromCache;
                    }
                    return completeMultiDictionary;
                }
            }

            /// <summary>
            /// Keyed case-insensitively, so "Image" and "image" share one entry; the initial
            /// capacity only sizes the table.
            /// </summary>
            private static Dictionary<string, ObjectTypeStatistics> perObjectTypeStatistics
                = new Dictionary<string, ObjectTypeStatistics>(
                    19,
                    StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Keys are attribute names from the dictionary, or "&lt;FOREIGN&gt; " followed by the
            /// tag text for tags it does not define; they are compared ordinally.
            /// </summary>
            private Dictionary<string, Int32> accessedTags
                = new Dictionary<string, Int32>(
                    13,
                    StringComparer.Ordinal);

            /// <summary>
            /// fullAccess counts only the one-argument calls; the tag overload counts into
            /// accessedTags instead.
            /// </summary>
            private Int32 fullAccess = 0;
            private Int32 getChildrenRequest = 0;
            private Int32 getChildrenResult = 0;
            private Int32 accessByRoid = 0;

            /// <summary>
            /// Drops every per-type entry; instances fetched before the reset keep counting but are
            /// no longer reported.
            /// </summary>
            internal static void Reset()
            {
                lock (perObjectTypeStatistics)
                {
                    perObjectTypeStatistics.Clear();
                }
            }

            /// <summary>
            /// Creates the entry on first use. The shared dictionary is locked while the entry
            /// is looked up or added.
            /// </summary>
            internal static ObjectTypeStatistics Get(string objectType)
            {
                ObjectTypeStatistics statistics;
                lock (perObjectTypeStatistics)
                {
                    if (!perObjectTypeStatistics
                        .TryGetValue(objectType, out statistics))
                    {
                        statistics = new ObjectTypeStatistics();
                        perObjectTypeStatistics[objectType] = statistics;
                    }
                }
                return statistics;
            }

            /// <summary>
            /// Each static Count method fetches or creates the entry for the type, then increments
            /// on that instance, so the first count for a type creates its entry.
            /// </summary>
            internal static void CountFullAccess(string objectType)
            {
                ObjectTypeStatistics.Get(objectType).CountFullAccessIntern(objectType);
            }

            internal static void CountFullAccess(string objectType, uint tag)
            {
                ObjectTypeStatistics.Get(objectType).CountFullAccessIntern(objectType, tag);
            }

            internal static void CountGetChildrenRequest(string objectType)
            {
                ObjectTypeStatistics.Get(objectType).CountGetChildrenRequestIntern(objectType);
            }

            /// <summary>
            /// Adds the result count rather than one, e.g. two calls returning 3 and 4 children
            /// give 7.
            /// </summary>
            internal static void CountGetChildrenResult(string objectType, int nrResults)
            {
                ObjectTypeStatistics.Get(objectType).CountGetChildrenResultIntern(objectType, nrResults);
            }

            internal static void CountAccessByRoid(string objectType)
            {
                ObjectTypeStatistics.Get(objectType).CountAccessByRoidIntern(objectType);
            }

            /// <summary>
            /// Writes a block per object type: the type name, then only the non-zero counters in
            /// the order AccessByRoid, GetChildrenRequest, GetChildrenResult, FullAccess, then a
            /// table of per-tag counts sorted ordinally by name.
            /// </summary>
            internal static void Report(StringBuilder info)
            {
                info.AppendLine();

                // sort object types via hierarchy, but if "hierarchy unrelated" keep them alphabetical
                String[] objectTypes = new String[perObjectTypeStatistics.Count];
                // The keys are copied to an array so they can be sorted before each entry is read
                // back by name.
                perObjectTypeStatistics .Keys .CopyTo(objectTypes, 0);
                IsKindOfCache.SortOnHierarchyLevel(objectTypes);
                ObjectTypeStatistics statistics;
                foreach (string objectType in objectTypes)
                {
                    statistics = perObjectTypeStatistics[objectType];
                    info.AppendLine();
                    info.AppendLine(objectType);
                    if (statistics.accessByRoid != 0)
                    {
                        // The prefix is right-aligned in 4 characters, the label left-aligned in
                        // 50 and the value right-aligned in 11, e.g. two spaces and "|-", then
                        // "AccessByRoid" padded to 50, then a count of 5 as ten spaces and "5".
                        info.AppendFormat("{0,4}{1,-50}{2,11}", "|-", 
                            "AccessByRoid", 
                            statistics.accessByRoid);
                        info.AppendLine();
                    }
                    if (statistics.getChildrenRequest != 0)
                    {
                        info.AppendFormat("{0,4}{1,-50}{2,11}", "|-", 
                            "GetChildrenRequest", 
                            statistics.getChildrenRequest);
                        info.AppendLine();
                    }
                    if (statistics.getChildrenResult != 0)
                    {
                        info.AppendFormat("{0,4}{1,-50}{2,11}", "|-", 
                            "GetChildrenResult", 
                            statistics.getChildrenResult);
                        info.AppendLine();
                    }
                    if (statistics.fullAccess != 0)
                    {
                        info.AppendFormat("{0,4}{1,-50}{2,11}", "|-", "FullAccess", statistics.fullAccess);
                        info.AppendLine();
                    }

                    // The header row uses the "| " prefix, the data rows "|-".
                    if (statistics.accessedTags.Count > 0)
                    {
                        string[] tags = new String[statistics.accessedTags.Count];
                        statistics.accessedTags.Keys.CopyTo(tags, 0);
                        Array.Sort(tags, StringComparer.Ordinal);
                        info.AppendFormat("{0,4}{1,-50}{2,11}", "| ", "Tag", "FullAccess");
                        info.AppendLine();
                        foreach (string tag in tags)
                        {
                            info.AppendFormat("{0,4}{1,-50}{2,11}", "|-", tag, statistics.accessedTags[tag]);
                            info.AppendLine();
                        }
                    }
                }
            }

            internal void CountFullAccessIntern(string objectType)
            {
                fullAccess++;
            }

            /// <summary>
            /// Resolves the tag to a name through the complete dictionary and raises that name's
            /// count under a lock on accessedTags. It then logs when the object type is unknown or
            /// does not define the tag.
            /// </summary>
            private void CountFullAccessIntern(string objectType, uint tag)
            {
                IDataAttributeDefinition attributeDefinition = CompleteMultiDictionary.get_AttributeDefinition(tag);
                string keyTag;
                if (attributeDefinition != null)
                {
                    keyTag = attributeDefinition.Name;
                }
                else
                {
                    // Unknown tags are keyed by their Tag text, so each distinct tag keeps its own
                    // count.
                    keyTag = "<FOREIGN> " + new Tag(tag);
                }
                Int32 count;
                lock (accessedTags)
                {
                    // The first access of a name adds it with count 1 and later ones add one, e.g.
                    // three reads of the same attribute report 3.
                    if (accessedTags.TryGetValue(keyTag, out count))
                    {
                        accessedTags[keyTag] = count + 1;
                    }
                    else
                    {
                        accessedTags.Add(keyTag, 1);
                    }
                }

                IDataObjectTypeDefinition objectTypeDefinition = CompleteMultiDictionary.GetObjectTypeDefinition(objectType);
                // A null type definition also leads here; the message is written only when the
                // detailsDORLELIOLevel event is on, and the listed image tags on Image-kind types
                // are exempt.
                if (objectTypeDefinition == null || !objectTypeDefinition.HasAttributeDefinition(tag))
                {

                    // temporary fix because many image info not in dictionary!
                    bool imageInfo = IsKindOfCache.IsKindOf("Image", objectTypeDefinition)
                    && (tag == 0x20200000/*Number*/
                        || tag == 0x20000010/*NbFrames*/
                        || tag == 0x200A0000/*Time*/);
                    if (!imageInfo && LogEvent.detailsDORLELIOLevel.IsOn)
                    {
                        Log.LogInfo(LogEvent.detailsDORLELIOLevel,
                            "Requested attribute " + keyTag
                            + " not defined in dictionary for ObjectType " + objectType
                            + " possible performance issue");
                    }
                }
            }

            private void CountGetChildrenRequestIntern(string objectType)
            {
                getChildrenRequest++;
            }

            private void CountGetChildrenResultIntern(string objectType, int nrResults)
            {
                getChildrenResult += nrResults;
            }

            private void CountAccessByRoidIntern(string objectType)
            {
                accessByRoid++;
            }
        }

        /// <summary>
        /// Exposes the statistics to the cockpit under fixed names; Info and Reset delegate to
        /// StatisticsInfo and ResetStatistics, and both HasDetails and CanReset are true.
        /// </summary>
        private sealed class CockpitInfoProvider : ICockpitInfoProvider
        {
            public string ShortName
            {
                get
                {
                    return "Connectivity";
                }
            }

            public string LongName
            {
                get
                {
                    return "Connectivity Statistics";
                }
            }

            public string Info(bool details)
            {
                return StatisticsInfo(details);
            }

            public bool HasDetails
            {
                get
                {
                    return true;
                }
            }

            public bool CanReset
            {
                get
                {
                    return true;
                }
            }

            public void Reset()
            {
                ResetStatistics();
            }
        }
        #region Private members.

        /// <summary>
        /// Set once in the static constructor from the Wall; it gates every forward to
        /// ObjectTypeStatistics.
        /// </summary>
        private static bool objectTypeStatistics;

        /// <summary>
        /// Global counters, reported by Report in declaration order and cleared only by
        /// ResetStatistics.
        /// </summary>
        private static Int32 getChildrenRequest = 0;
        private static Int32 getChildrenResult = 0;
        private static Int32 getParent = 0;
        private static Int32 accessByRoid = 0;
        private static Int32 queryRequest = 0;
        private static Int32 queryResult = 0;
        private static Int32 fullAccess = 0;
        private static Int32 load = 0;
        private static Int32 dicomdirRecordDecode = 0;
        private static Int32 dicomdirFileOpen = 0;
        private static Int32 getRoid = 0;
        private static Int32 createRoid = 0;

        #endregion Private members.

        #region Constructor

        /// <summary>
        /// Reads the per-type switch with a default of false and registers the cockpit provider, so
        /// the statistics show in the cockpit only after something has touched this class.
        /// </summary>
        static Statistics()
        {
            objectTypeStatistics = Wall.RootGetBoolean("Connectivity", "ObjectTypeStatistics", false);
            PublishedCockpitInfoProviders.Publish(new CockpitInfoProvider());
        }

        #endregion Constructor

        #region Internal statistical methods

        /// <summary>
        /// The global count always rises by one; the per-type count follows only when the switch is
        /// on.
        /// </summary>
        internal static void CountGetChildrenRequest(String type)
        {
            getChildrenRequest++;
            if (objectTypeStatistics)
            {
                ObjectTypeStatistics.CountGetChildrenRequest(type);
            }
        }

        /// <summary>
        /// Adds nrResults rather than one, e.g. results of 3 then 0 give 3.
        /// </summary>
        internal static void CountGetChildrenResult(String type, int nrResults)
        {
            getChildrenResult += nrResults;
            if (objectTypeStatistics)
            {
                ObjectTypeStatistics.CountGetChildrenResult(type, nrResults);
            }
        }

        /// <summary>
        /// Methods without a type argument, like this one, touch only a global counter and never
        /// reach ObjectTypeStatistics.
        /// </summary>
        internal static void CountGetParent()
        {
            getParent++;
        }

        internal static void CountAccessByRoid(String type)
        {
            accessByRoid++;
            if (objectTypeStatistics)
            {
                ObjectTypeStatistics.CountAccessByRoid(type);
            }
        }

        internal static void CountQueryRequest()
        {
            queryRequest++;
        }

        internal static void CountQueryResult(int nrResults)
        {
            queryResult += nrResults;
        }

        internal static void CountFullAccess(String type)
        {
            fullAccess++;
            if (objectTypeStatistics)
            {
                ObjectTypeStatistics.CountFullAccess(type);
            }
        }

        /// <summary>
        /// Unlike the one-argument overload, this does not raise the global fullAccess counter. It
        /// only records the per-tag count, and it does nothing while the switch is off.
        /// </summary>
        internal static void CountFullAccess(String type, uint tag)
        {
            if (objectTypeStatistics)
            {
                ObjectTypeStatistics.CountFullAccess(type, tag);
            }
        }

        internal static void CountLoad()
        {
            load++;
        }

        internal static void CountDicomdirRecordDecode()
        {
            dicomdirRecordDecode++;
        }

        internal static void CountDicomdirFileOpen()
        {
            dicomdirFileOpen++;
        }

        internal static void CountGetRoid()
        {
            getRoid++;
        }

        internal static void CountCreateRoid()
        {
            createRoid++;
        }
        #endregion Internal statistical methods

        /// <summary>
        /// Writes one line per global counter: a two-space indent, a fixed-width label, and the
        /// value right-aligned in 10 characters, e.g. 42 as eight spaces then "42".
        /// </summary>
        private static void Report(StringBuilder info)
        {
            info.AppendFormat("  getChildrenRequest {0,10}", getChildrenRequest).AppendLine();
            info.AppendFormat("  getChildrenResult  {0,10}", getChildrenResult).AppendLine();
            info.AppendFormat("  getParent          {0,10}", getParent).AppendLine();
            info.AppendFormat("  accessByRoid       {0,10}", accessByRoid).AppendLine();
            info.AppendFormat("  queryRequest       {0,10}", queryRequest).AppendLine();
            info.AppendFormat("  queryResult        {0,10}", queryResult).AppendLine();
            info.AppendFormat("  fullAccess         {0,10}", fullAccess).AppendLine();
            info.AppendFormat("  load               {0,10}", load).AppendLine();
            info.AppendFormat("  dicomdirRecDecode  {0,10}", dicomdirRecordDecode).AppendLine();
            info.AppendFormat("  dicomdirFileOpen   {0,10}", dicomdirFileOpen).AppendLine();
            info.AppendFormat("  getRoid            {0,10}", getRoid).AppendLine();
            info.AppendFormat("  createRoid         {0,10}", createRoid).AppendLine();
            
        }

        /// <summary>
        /// Always starts with the global block. With details requested it adds either the per-type
        /// report or, when the switch is off, the Wall settings text that turns it on.
        /// </summary>
        private static string StatisticsInfo(bool details)
        {
            StringBuilder info = new StringBuilder(500);
            info.AppendLine("Global Connectivity Statistics:");
            Statistics.Report(info);
            if (details)
            {
                info.AppendLine();
                info.AppendLine("Detailed statistics:");
                if (objectTypeStatistics)
                {
                    ObjectTypeStatistics.Report(info);
                }
                else
                {
                    info.AppendLine("Use following wall settings to enable per ObjectType statistics");
                    info.AppendLine("Connectivity = (Wall) {");
                    info.AppendLine("    ObjectTypeStatistics = (boolean) true");
                    info.AppendLine("}");
                }
            }
            return info.ToString();
        }

        /// <summary>
        /// Zeroes all twelve global counters and clears the per-type entries; the switch itself is
        /// left as it is.
        /// </summary>
        private static void ResetStatistics()
        {
            getChildrenRequest = 0;
            getChildrenResult = 0;
            getParent = 0;
            accessByRoid = 0;
            queryRequest = 0;
            queryResult = 0;
            fullAccess = 0;
            load = 0;
            dicomdirRecordDecode = 0;
            dicomdirFileOpen = 0;
            createRoid = 0;
            getRoid = 0;
            ObjectTypeStatistics.Reset();
        }
    }
}
#region C# Compiler directives

// mandatory due to CAVS code scan remediation
// please see CAVS 161 - Exception Representing Caught but Serious Error
// 1. Generic Exceptions should never be thrown or Caught. CAVS rule 1032 & CAVS rule 2240 
#pragma warning restore 2243, 2240

#endregion C# Compiler directives
