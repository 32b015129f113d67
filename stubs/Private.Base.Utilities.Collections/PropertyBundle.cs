// Stand-in for the platform's property bundles: named sets of default values, found by the bundle class's full name and filled by InitializeContents; a Wall setting "BundleClassName.key" overrules a default.
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public abstract class PropertyBundle
    {
        private static readonly Dictionary<string, PropertyBundle> loaded = new Dictionary<string, PropertyBundle>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>The value of a property, or null when the bundle does not hold it.</summary>
        public object this[string key]
        {
            get { object v; return values.TryGetValue(key, out v) ? v : null; }
            set { values[key] = value; }
        }

        public abstract void InitializeContents();

        /// <summary>Settings overrule the defaults: a Wall setting "BundleClassName.key" replaces the value of the key (read as the default's type).</summary>
        private void ApplySettings(string section)
        {
            foreach (string key in new List<string>(values.Keys))
            {
                string setting = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetString(section, key, null);
                if (setting == null) continue;
                object current = values[key];
                if (current is bool) values[key] = bool.Parse(setting);
                else if (current is int) values[key] = int.Parse(setting, System.Globalization.CultureInfo.InvariantCulture);
                else values[key] = setting;
            }
        }

        /// <summary>Creates (once) and fills the bundle whose class has the given full name.</summary>
        public static PropertyBundle GetBundle(string bundleName)
        {
            lock (loaded)
            {
                PropertyBundle bundle;
                if (loaded.TryGetValue(bundleName, out bundle)) return bundle;
                Type type = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(bundleName, false);
                    if (type != null) break;
                }
                if (type == null || !typeof(PropertyBundle).IsAssignableFrom(type))
                    throw new Zentevik.EvvaVex.Public.Exceptions.InitializationException("No property bundle " + bundleName);
                bundle = (PropertyBundle)Activator.CreateInstance(type);
                bundle.InitializeContents();
                bundle.ApplySettings(type.Name);
                loaded[bundleName] = bundle;
                return bundle;
            }
        }
    }
}
