// Stand-in for the DICOM object library's factory.
namespace Zentevik.MiveLio.DicomFactory
{
    public static class DicomObjectFactory
    {
        public static DicomObject CreateDicomObject()
        {
            return new DicomObject();
        }
    }
}
