// Stand-in for the platform toolkit's tag formatter: a tag as text, with its dictionary name when the dictionary knows it.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public static class TagFormatter
    {
        public static string Format(uint tag, TagFormat format, IDataDictionary dictionary)
        {
            string text = (tag >> 16).ToString("X4") + ":" + (tag & 0xFFFF).ToString("X4");
            IDataAttributeDefinition definition = dictionary == null ? null : dictionary.get_AttributeDefinition(tag);
            return definition == null || string.IsNullOrEmpty(definition.Name) ? text : text + " " + definition.Name;
        }
    }
}
