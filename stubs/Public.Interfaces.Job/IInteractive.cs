// Stand-in for the platform's interactive-performer interface: data handed to a running performer until the client says it is done.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Public.Interfaces.Job
{
    public interface IInteractive
    {
        PerformerStatus Status { get; }

        bool InteractiveDone { get; }

        void SetInteractiveDone();

        void SetData(IDataObject controlData, IDataObject valueDataObject);

        IDataObject GetData(IDataObject controlData);
    }
}
