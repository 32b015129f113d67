// Stand-in for the platform's update helpers of data objects.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIUpdateUtil
    {
        /// <summary>Removes the attribute; an absent one is ignored.</summary>
        public static void RemoveDataAttribute(IDataObject dataObject, uint tag)
        {
            if (dataObject != null && dataObject.HasAttribute(tag)) dataObject.RemoveTag(tag);
        }

        /// <summary>Appends items to the data-object array of the attribute (set anew when absent).</summary>
        public static void ExtendDORLELIODataObjectArrayValue(IDataObject dataObject, uint tag, IDataObject[] values)
        {
            IDataObject[] old = DAIUtil.GetDataObjectArrayValue(dataObject, tag) ?? new IDataObject[0];
            IDataObject[] all = new IDataObject[old.Length + values.Length];
            old.CopyTo(all, 0);
            values.CopyTo(all, old.Length);
            if (dataObject.HasAttribute(tag))
                dataObject.SetDataObject(tag, dataObject.GetDORLELIORepresentation(tag), dataObject.GetDICOMRepresentation(tag), all);
            else
                DAIUtil.SetDataObjectArrayValue(dataObject, tag, all);
        }

        /// <summary>Moves every attribute of source to destination; an attribute destination has already is replaced only with overwrite.</summary>
        public static void MoveAllAttributes(IDataObject source, IDataObject destination)
        {
            MoveAllAttributes(source, destination, true);
        }

        /// <summary>As above; a null source (an absent nested object) moves nothing; an attribute of destination without a value counts as absent.</summary>
        public static void MoveAllAttributes(IDataObject source, IDataObject destination, bool overwrite)
        {
            if (source == null) return;
            foreach (uint tag in source.AttributeTags)
            {
                var stored = destination as Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject;
                System.Array present = stored == null ? null : stored.GetValues(tag);
                if (overwrite || !destination.HasAttribute(tag) || (stored != null && (present == null || present.Length == 0)))
                    DataObjectUtil.CopyAttribute(source, destination, tag);
                source.RemoveTag(tag);
            }
        }
    
        /// <summary>Moves the attribute (when present) from source to destination.</summary>
        public static void MoveDataAttribute(uint tag, IDataObject source, IDataObject destination)
        {
            if (source == null || !source.HasAttribute(tag)) return;
            DataObjectUtil.CopyAttribute(source, destination, tag);
            source.RemoveTag(tag);
        }

        /// <summary>Moves the attribute from the source tag to the destination tag; a missing source attribute is skipped, or is a NotPresentException when mandatory.</summary>
        public static void MoveDataAttribute(uint sourceTag, IDataObject source, uint destinationTag, IDataObject destination, bool mandatory)
        {
            if (source == null || !source.HasAttribute(sourceTag))
            {
                if (mandatory)
                    throw new Zentevik.EvvaVex.Public.Exceptions.NotPresentException("No attribute 0x" + sourceTag.ToString("X8") + " to move");
                return;
            }
            DataObjectUtil.SetValues(destination, destinationTag, source.GetDORLELIORepresentation(sourceTag), source.GetDICOMRepresentation(sourceTag), DataObjectUtil.GetValues(source, sourceTag));
            source.RemoveTag(sourceTag);
        }

        /// <summary>Removes, at every level, the attributes the standard DICOM dictionary does not define (group lengths and private creators stay).</summary>
        public static void RemoveNonDICOMAttributes(IDataObjectModify dataObject)
        {
            RemoveNonDICOM(dataObject, DAIDictionaryUtil.DICOMDictionary);
        }

        private static void RemoveNonDICOM(IDataObject dataObject, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            foreach (uint tag in dataObject.AttributeTags)
            {
                if ((tag & 0xFFFFu) == 0) continue;
                if (!dictionary.HasAttributeDefinition(tag)) { dataObject.RemoveTag(tag); continue; }
                int r = dataObject.GetDORLELIORepresentation(tag);
                if (r != 19 && r != 20) continue;
                IDataObject[] items = dataObject.GetDataObject(tag);
                if (items != null) foreach (IDataObject item in items) if (item != null) RemoveNonDICOM(item, dictionary);
            }
        }

        /// <summary>Gives the items of a sequence attribute that have no type the one nested type its dictionary definition names.</summary>
        public static void CheckForAddingNestedTypeAttribute(IDataAttribute dataAttribute, Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary)
        {
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(dataAttribute.Tag, dictionary);
            if (definition == null || definition.NestedObjectTypeDefinitions == null || definition.NestedObjectTypeDefinitions.Count != 1) return;
            string type = ((Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition)definition.NestedObjectTypeDefinitions[0]).Name;
            IDataObject single = dataAttribute.Value as IDataObject;
            IDataObjectArray array = dataAttribute.Value as IDataObjectArray;
            IDataObject[] items = single != null ? new[] { single } : array != null && array.NrOfElements > 0 ? array.GetElementsRange(0, array.NrOfElements - 1) : new IDataObject[0];
            foreach (IDataObject item in items)
                if (item != null && item.Type == null) item.Init(type);
        }
}
}
