// Stand-in for the platform's broker: per context, alias -> class registrations (made by the start from its config); CreateInstance makes a new instance of the registered class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public class Broker : IBroker
    {
        /// <summary>Names of the broker contexts.</summary>
        public const string BROKER_DEFAULT = "DEFAULT", BROKER_DICOM_SCU = "DICOM_SCU", BROKER_DICOM_SCP = "DICOM_SCP";

        private static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> registrations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly string contextName;

        private Broker(string contextName) { this.contextName = contextName; }

        public string ContextName { get { return contextName; } }

        public static Broker GetBroker(string contextName)
        {
            lock (brokers)
            {
                Broker broker;
                if (!brokers.TryGetValue(contextName ?? "", out broker))
                {
                    broker = new Broker(contextName ?? "");
                    brokers[broker.contextName] = broker;
                }
                return broker;
            }
        }

        /// <summary>Registers the class (full name, optionally ", assembly") that an alias creates in a context.</summary>
        public static void Register(string contextName, string alias, string typeName)
        {
            Broker broker = GetBroker(contextName);
            lock (broker.registrations) broker.registrations[alias] = typeName;
        }

        public bool IsRegistered(string alias)
        {
            lock (registrations) return registrations.ContainsKey(alias);
        }

        /// <summary>Creates the class registered for alias in the context contextName (a null context is the default context).</summary>
        public static object CreateInstance(string alias, string contextName)
        {
            return GetBroker(contextName ?? BROKER_DEFAULT).CreateInstance(alias);
        }

        public object CreateInstance(string alias)
        {
            string typeName;
            lock (registrations)
            {
                if (!registrations.TryGetValue(alias, out typeName))
                    throw new FailException("Alias '" + alias + "' is not registered in broker context '" + contextName + "'");
            }
            Type type = ResolveType(typeName);
            if (type == null) throw new FailException("Class '" + typeName + "' for alias '" + alias + "' not found");
            return Activator.CreateInstance(type, true);
        }

        internal static Type ResolveType(string typeName)
        {
            Type type = Type.GetType(typeName, false);
            if (type != null) return type;
            string plainName = typeName.Split(',')[0].Trim();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(plainName, false);
                if (type != null) return type;
            }
            // Load the assemblies beside the program that are not loaded yet.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(dir, "*.dll"))
            {
                try
                {
                    type = Assembly.LoadFrom(file).GetType(plainName, false);
                    if (type != null) return type;
                }
                catch (BadImageFormatException) { }
                catch (FileLoadException) { }
            }
            return null;
        }
    }
}
