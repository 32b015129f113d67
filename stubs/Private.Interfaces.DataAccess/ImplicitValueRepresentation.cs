// Stand-in for the platform data model's DICOM VR codes of implicit-VR values (standard VR table order).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess
{
    public static class ImplicitValueRepresentation
    {
        public const int Unsigned_Long = 22;
        /// <summary>UN.</summary>
        public const int Undefined = 23;
    }
}
