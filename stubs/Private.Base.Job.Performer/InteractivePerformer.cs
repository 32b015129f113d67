// Stand-in for the platform's interactive performer base: a performer that takes more data (SetData) while it runs, until SetInteractiveDone.
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job;

namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public abstract class InteractivePerformer : Performer, IInteractive
    {
        protected InteractivePerformer()
        {
            interactive = true;
            // No steps until the first data comes.
            SetCompletion(0);
        }

        /// <summary>True once the client said no more data will come.</summary>
        public virtual bool InteractiveDone { get { return interactiveDone; } }

        public virtual void SetInteractiveDone()
        {
            interactiveDone = true;
            ResumeFromWaitingForInput();
        }

        /// <summary>Hands the value data to the performer's ScheduleData.</summary>
        public virtual void SetData(IDataObject controlData, IDataObject valueDataObject)
        {
            if (interactiveDone)
                throw new FailException("Setting data not possible once SetInteractiveDone() is called");
            IScheduleData scheduleData = this as IScheduleData;
            if (scheduleData == null)
                throw new FailException(name + " takes no data");
            scheduleData.ScheduleData(valueDataObject);
        }

        /// <summary>The out-params as they are now.</summary>
        public virtual IDataObject GetData(IDataObject controlData)
        {
            return OutParameters;
        }
    }
}
