// Stand-in for the platform's mark of an input stream that stays readable after the data object is read, so values can be loaded from it later.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMExtensible
    {
        /// <summary>The file the stream reads.</summary>
        string FileName { get; }

        /// <summary>True when the file is read in place (values are loaded from it later).</summary>
        bool IsExtensibleRep { get; }
    }
}
