// Stand-in for the platform data model's representation classes of single values (codes of StandardDataDictionary.PlatformRepresentation).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess
{
    public static class DorlelioVRClass
    {
        public const int Unsigned_Integer = 7;
    }
}
