// Stand-in for the platform's broker aliases by in-memory value representation; the code names only the first (representation 0), whose holder is a data object.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DORLELIOValueRepresentationStrings
    {
        public static readonly string[] dorlelioVRInterfaceStrings = { "IDataObject" };
    }
}
