// Stand-in for the platform toolkit's broker context names.
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class ObjectIdentifier
    {
        /// <summary>Broker context of the DICOM data objects.</summary>
        public const string DICOMBROKER = "DICOM";
    }
}
