// Stand-in for the platform's settings store ("Wall"): settings are "section.key = value" lines of the start's config; a missing or unreadable setting gives the caller's default.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping
{
    public class Wall
    {
        private static readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private readonly string section;

        private Wall(string section) { this.section = section; }

        public string Section { get { return section; } }

        /// <summary>Sets one setting; the start calls this for each setting of its config.</summary>
        public static void Set(string section, string key, string value)
        {
            lock (settings) settings[section + "." + key] = value;
        }

        public static Wall RootGetWall(string section) { return new Wall(section); }

        /// <summary>The sub-section of this wall ("section.sub").</summary>
        public Wall GetWall(string subSection) { return new Wall(section + "." + subSection); }

        private static string Lookup(string section, string key)
        {
            string value;
            lock (settings) return settings.TryGetValue(section + "." + key, out value) ? value : null;
        }

        public static string GetString(Wall wall, string key, string defaultValue)
        {
            return (wall == null ? null : Lookup(wall.section, key)) ?? defaultValue;
        }

        /// <summary>The setting of this wall, or the default.</summary>
        public string GetString(string key, string defaultValue)
        {
            return GetString(this, key, defaultValue);
        }

        public static bool GetBoolean(Wall wall, string key, bool defaultValue)
        {
            bool result;
            return bool.TryParse(GetString(wall, key, null), out result) ? result : defaultValue;
        }

        public static int GetInt(Wall wall, string key, int defaultValue)
        {
            int result;
            return int.TryParse(GetString(wall, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static double GetDouble(Wall wall, string key, double defaultValue)
        {
            double result;
            return double.TryParse(GetString(wall, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static string RootGetString(string section, string key, string defaultValue) { return GetString(RootGetWall(section), key, defaultValue); }
        public static string RootGetString(string key, string defaultValue) { return GetString(RootGetWall("Root"), key, defaultValue); }
        public static bool RootGetBoolean(string section, string key, bool defaultValue) { return GetBoolean(RootGetWall(section), key, defaultValue); }
        public static bool RootGetBoolean(string key, bool defaultValue) { return GetBoolean(RootGetWall("Root"), key, defaultValue); }
        public static int RootGetInt(string section, string key, int defaultValue) { return GetInt(RootGetWall(section), key, defaultValue); }
        public static int RootGetInt(string key, int defaultValue) { return GetInt(RootGetWall("Root"), key, defaultValue); }
    }
}
