// Stand-in for the platform's kinds of session-table error entries: which side of a DICOM association reported the error.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum SessionErrorTypes
    {
        SCU = 0,
        SCP = 1,
    }
}
