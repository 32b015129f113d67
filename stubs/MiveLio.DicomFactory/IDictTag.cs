// Stand-in for the DICOM object library's dictionary tag: a tag with its VR and name.
namespace Zentevik.MiveLio.DicomFactory
{
    public interface IDictTag
    {
        uint Tag { get; }
        string VR { get; }
        string Name { get; }
    }
}
