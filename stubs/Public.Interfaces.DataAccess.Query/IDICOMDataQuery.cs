// Stand-in for the platform interface of a DICOM query that carries the C-FIND priority (0000,0700: 0 medium, 1 high, 2 low).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDICOMDataQuery : IDataQuery
    {
        int Priority { get; }
    }
}
