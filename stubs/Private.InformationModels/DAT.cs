// Stand-in for the platform's data attribute types (its own representation codes).
namespace Zentevik.EvvaVex.Private.InformationModels
{
    public static class DAT
    {
        /// <summary>A data object value (one item of a sequence); 20 is a set of them.</summary>
        public const int DATAOBJECT = 19;
    }
}
