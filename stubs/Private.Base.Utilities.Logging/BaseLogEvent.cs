// Stand-in for the platform's log event base: an event id (originator + sub-id) and a name, switchable one by one.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
    public class BaseLogEvent
    {
        private bool? on;

        public int OriginatorId { get; private set; }
        public int EventId { get; private set; }
        public string Name { get; private set; }

        public BaseLogEvent Init(int originatorId, int eventId, string name)
        {
            OriginatorId = originatorId;
            EventId = eventId;
            Name = name;
            Log.Register(this);
            return this;
        }

        /// <summary>True when this event is switched on, by its own switch or else by the log's default.</summary>
        public bool isOn
        {
            get { return on ?? Log.IsSwitchedOn(Name); }
            set { on = value; }
        }

        public bool IsOn
        {
            get { return isOn; }
            set { isOn = value; }
        }

        public void LogDebug(string message) { Log.LogDebug(this, message); }
        public void LogInfo(string message) { Log.LogInfo(this, message); }
        public void LogWarning(string message) { Log.LogWarning(this, message); }
        public void LogFailed(string message) { Log.LogFailed(this, message); }
        public void LogFailed(string message, System.Exception e) { Log.LogFailed(this, message, e); }
        public void LogFatalError(string message) { Log.LogFatalError(this, message); }

        public override string ToString() { return Name + "(" + OriginatorId + "." + EventId + ")"; }
    }
}
