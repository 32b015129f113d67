// Stand-in for the platform's interface of a job that hangs waiting for the user (e.g. for a new medium) and goes on when the user answers.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Job
{
    public interface IResume
    {
        /// <summary>Goes on with the user's answer (its resume action as a UserAction value).</summary>
        void Resume(IDataObject actionToTake);
    }
}
