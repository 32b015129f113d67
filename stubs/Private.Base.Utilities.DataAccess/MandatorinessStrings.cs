// Stand-in for the platform's names of the mandatoriness codes of object-type attributes (0 mandatory ... 4 optional), as the DICOM attribute types.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class MandatorinessStrings
    {
        public static readonly string[] dataTypeStrings = { "Type 1", "Type 1C", "Type 2", "Type 2C", "Type 3" };
    }
}
