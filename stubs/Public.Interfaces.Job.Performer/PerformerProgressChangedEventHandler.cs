// Stand-in for the platform's performer step-progress callback (steps done, steps in all, current out-params).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public delegate void PerformerProgressChangedEventHandler(IPerformer performer, int progress, int completion, IDataObject outParameters);
}
