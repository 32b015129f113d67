// Stand-in for the platform's property bundles: named sets of default values, found by the bundle class's full name and filled by InitializeContents; a Wall setting "BundleClassName.key" overrules a default.
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public abstract class PropertyBundle
    {
        private static readonly Dictionary<string, PropertyBundle> loaded = new Dictionary<string, PropertyBundle>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Settings section of the bundle (its class name), set when the bundle is loaded.</summary>
        private string section;

        /// <summary>The value of a property (a current Wall setting "BundleClassName.key" overrules the default), or null when the bundle does not hold it.</summary>
        public object this[string key]
        {
            get
            {
                object current;
                if (!values.TryGetValue(key, out current)) return null;
                string setting = section == null ? null : Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetString(section, key, null);
                if (setting == null) return current;
                if (current is bool) return bool.Parse(setting);
                if (current is int) return int.Parse(setting, System.Globalization.CultureInfo.InvariantCulture);
                return setting;
            }
            set { values[key] = value; }
        }

        public abstract void InitializeContents();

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
                bundle.section = type.Name;
                loaded[bundleName] = bundle;
                return bundle;
            }
        }
    }
}
