// Stand-in for the platform's data-object output streamer settings: the dictionary that names attributes and what is written per attribute.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer
{
    public interface IDataObjectOutputStreamCtl
    {
        IDataDictionary Dictionary { get; set; }
        bool IsWritingAttributeNames { get; set; }
        bool IsWritingDICOMRepresentation { get; set; }
    }
}
