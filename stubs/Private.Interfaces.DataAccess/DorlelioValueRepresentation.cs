// Stand-in for the platform data model's representation codes (how a value is held; the codes of StandardDataDictionary.PlatformRepresentation).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess
{
    public static class DorlelioValueRepresentation
    {
        /// <summary>Raw bytes (OB, UN).</summary>
        public const int Undefined = 0;
        public const int Short_Signed_Integer = 1;
        public const int Short_Unsigned_Integer = 3;
        public const int Integer_Signed = 5;
        public const int Integer_Unsigned = 7;
        /// <summary>An unsigned integer of no fixed width; kept as raw bytes.</summary>
        public const int Unsigned_Integer = 9;
        public const int String_Multi = 16;
        /// <summary>Bulk data.</summary>
        public const int Unknown = 21;
    }
}
