// Stand-in for the platform's well-known UIDs of the data dictionary (PS3.6 annex A).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataDictionaryIDs
    {
        public const string VerificationSOPClass = "1.2.840.10008.1.1";
    }
}
