// Stand-in for the platform's definition of a data-object type: its name, super type and attributes with their mandatoriness (read from Data/objecttypes.txt).
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class DataObjectTypeDefinition : MarshalByRefObject, IDataObjectTypeDefinition, Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IDataObjectTypeModule
    {
        private readonly string name;
        private readonly List<IDataAttributeDefinition> own = new List<IDataAttributeDefinition>();
        private readonly Dictionary<uint, int> mandatoriness = new Dictionary<uint, int>();

        public DataObjectTypeDefinition(string name) { this.name = name; }

        public virtual string Name { get { return name; } }

        public virtual IDataObjectTypeDefinition Super { get; internal set; }

        public virtual IDataObjectTypeDefinition Parent { get; internal set; }

        private readonly ArrayList children = new ArrayList();

        /// <summary>The child types of the type, then those of its super types (a sub type holds what its super type holds).</summary>
        public virtual IList Children
        {
            get
            {
                if (Super == null || Super.Children.Count == 0) return ArrayList.ReadOnly(children);
                ArrayList all = new ArrayList(children);
                foreach (object child in Super.Children)
                    if (!all.Contains(child)) all.Add(child);
                return ArrayList.ReadOnly(all);
            }
        }

        internal void AddChild(IDataObjectTypeDefinition child) { children.Add(child); }

        /// <summary>Adds an attribute of the type with its mandatoriness.</summary>
        public virtual void Add(IDataAttributeDefinition attribute, int attributeMandatoriness)
        {
            if (!mandatoriness.ContainsKey(attribute.Tag)) own.Add(attribute);
            mandatoriness[attribute.Tag] = attributeMandatoriness;
        }

        /// <summary>The type's own attributes, then those of its super types.</summary>
        public virtual IList AttributeDefinitions
        {
            get
            {
                ArrayList all = new ArrayList(own);
                HashSet<uint> seen = new HashSet<uint>(mandatoriness.Keys);
                for (IDataObjectTypeDefinition s = Super; s != null; s = s.Super)
                    foreach (IDataAttributeDefinition a in s.AttributeDefinitions)
                        if (seen.Add(a.Tag)) all.Add(a);
                return all;
            }
        }

        public virtual bool HasAttributeDefinition(uint tag)
        {
            return mandatoriness.ContainsKey(tag) || (Super != null && Super.HasAttributeDefinition(tag));
        }

        /// <summary>The attributes of a type are its query keys (the Find* types list the C-FIND keys).</summary>
        public virtual bool GetQueryable(uint tag)
        {
            return HasAttributeDefinition(tag);
        }

        public virtual int GetMandatoriness(uint tag)
        {
            int m;
            if (mandatoriness.TryGetValue(tag, out m)) return m;
            if (Super != null) return Super.GetMandatoriness(tag);
            throw new NotPresentException("Type " + name + " has no attribute " + tag.ToString("X8"));
        }

        public override string ToString() { return name; }

        /// <summary>Types are defined by their attributes, not by modules (PS3.3): the type uses no module by name.</summary>
        public virtual string GetModuleUsage(string moduleName) { return null; }
    }
}
