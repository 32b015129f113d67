// Stand-in for the platform's status annotation: writes a status text (COMPLETED, FAILED, ...) into a tag of repository objects, at the object level whose type defines the tag.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class StatusTagAnnotater
    {
        /// <summary>Annotates each object of the set (a cache entry stands for the object it was read from); false when there is no set.</summary>
        public static bool AnnotateSet(ICollection objects, uint statusTag, string status)
        {
            if (objects == null) return false;
            foreach (object item in objects)
            {
                IStorableObject entry = item as IStorableObject;
                AnnotateObject(entry != null ? entry.OriginalDataObject : item as IDataObject, statusTag, status);
            }
            return true;
        }

        /// <summary>Sets the status text under the tag and saves a stored object.</summary>
        public static void AnnotateObject(IDataObject dataObject, uint statusTag, string status)
        {
            if (dataObject == null) return;
            dataObject.SetString(statusTag, 0, -1, new string[] { status });
            IPersistentDataObject persistent = dataObject as IPersistentDataObject;
            if (persistent != null)
                persistent.Save();
        }

        /// <summary>The object type (from the repository's root down) whose definition has the status tag, or null when none has it.</summary>
        public static string GetAnnotationLevel(uint statusTag, IDataRepositoryConnection connection, IDataObject configuration)
        {
            if (connection == null || connection.Root == null) return null;
            IGetDataDictionary holder = connection as IGetDataDictionary;
            IDataDictionary dictionary = holder != null ? holder.Dictionary : null;
            if (dictionary == null) return null;
            if (dictionary.HasObjectTypeDefinition(connection.Root.Type))
                return Find(dictionary.GetObjectTypeDefinition(connection.Root.Type), statusTag);
            // A root the dictionary does not define (ROOT of a DICOM hierarchy) stands above the types without parent.
            foreach (IDataObjectTypeDefinition top in dictionary.AllObjectTypeDefinitions)
            {
                string found = top.Parent == null ? Find(top, statusTag) : null;
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>As GetAnnotationLevel(statusTag, connection, configuration), with the configuration of the repository of the id.</summary>
        public static string GetAnnotationLevel(uint statusTag, IDataRepositoryConnection connection, string repositoryId)
        {
            return GetAnnotationLevel(statusTag, connection, Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.ConfigurationAccessLayer.GetRepositoryDefinition(repositoryId));
        }

        private static string Find(IDataObjectTypeDefinition definition, uint tag)
        {
            if (definition == null) return null;
            if (definition.HasAttributeDefinition(tag)) return definition.Name;
            if (definition.Children == null) return null;
            foreach (object child in definition.Children)
            {
                string found = Find(child as IDataObjectTypeDefinition, tag);
                if (found != null) return found;
            }
            return null;
        }
    }
}
