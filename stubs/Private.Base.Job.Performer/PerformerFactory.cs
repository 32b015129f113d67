// Stand-in for the platform's performer factory: the performer class registered for a performer-type alias in the broker context "Performer".
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public class PerformerFactory : IPerformerFactory
    {
        /// <summary>Broker context of the performer-type aliases.</summary>
        public const string BrokerContext = "Performer";

        public IPerformer CreatePerformerOfType(string performerType)
        {
            IPerformer performer = Broker.GetBroker(BrokerContext).CreateInstance(performerType) as IPerformer;
            if (performer == null)
                throw new FailException("Class registered for performer type '" + performerType + "' is not a performer");
            return performer;
        }
    }
}
