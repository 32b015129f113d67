// Stand-in for the platform's file plug-in interface: deletes a stored DICOM file.
namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IDICOMFileDelete
    {
        bool DeleteFile(string filePath);
    }
}
