// Stand-in for the platform's text dump of a data object: one line per attribute, nested items indented.
using System.Collections;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIStreamUtil
    {
        /// <summary>The object as text: its type, then "(gggg,eeee) Name = value" lines; nested objects when recursive; names when withNames.</summary>
        /// <summary>The data object carried by the transport form, or null.</summary>
        public static IDataObject GetDataObject(Zentevik.EvvaVex.Public.Types.DataAccess.DataObject.BinaryDataObject binary)
        {
            return binary == null ? null : binary.DataObject;
        }

        /// <summary>The transport form of the data object.</summary>
        public static Zentevik.EvvaVex.Public.Types.DataAccess.DataObject.BinaryDataObject GetBinaryData(IDataObject dataObject)
        {
            return new Zentevik.EvvaVex.Public.Types.DataAccess.DataObject.BinaryDataObject(dataObject);
        }

        public static string StreamDataObject(IDataObject dataObject, bool recursive, bool withNames)
        {
            StringBuilder text = new StringBuilder();
            Append(text, dataObject, recursive, withNames, "");
            return text.ToString();
        }

        private static void Append(StringBuilder text, IDataObject dataObject, bool recursive, bool withNames, string indent)
        {
            if (dataObject == null) { text.Append(indent).Append("<null>"); return; }
            text.Append(indent).Append("DataObject ").Append(dataObject.Type);
            IList attributes = dataObject.Attributes;
            foreach (IDataAttribute attribute in attributes)
            {
                text.AppendLine();
                text.Append(indent).Append("  ");
                text.Append(withNames ? DAIDictionaryUtil.GetTagName(attribute.Tag, null) : Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(attribute.Tag));
                IDataObject[] items = recursive ? ((IDataAttributeReadAccess)attribute).DataObject : null;
                if (items == null) { text.Append(" = ").Append(attribute.Value); continue; }
                foreach (IDataObject item in items)
                {
                    text.AppendLine();
                    Append(text, item, true, withNames, indent + "    ");
                }
            }
        }
    }
}
