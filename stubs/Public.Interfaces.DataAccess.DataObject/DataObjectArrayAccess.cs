// Stand-in for the platform sequence value's indexed Element property as the code calls it (get_Element), over the indexer.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataObjectArrayAccess
    {
        public static IDataObject get_Element(this IDataObjectArray array, int index)
        {
            return array[index];
        }

        public static void set_Element(this IDataObjectArray array, int index, IDataObject value)
        {
            array[index] = value;
        }

        public static int get_Element(this IInt32Array array, int index)
        {
            return array[index];
        }

        public static string get_Element(this IStringArray array, int index)
        {
            return array[index];
        }
    }
}
