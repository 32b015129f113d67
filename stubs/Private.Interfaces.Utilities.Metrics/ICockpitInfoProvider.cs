// Stand-in for the platform's diagnostics cockpit: a provider of a named block of diagnostic text that can be reset.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Metrics
{
    public interface ICockpitInfoProvider
    {
        string ShortName { get; }
        string LongName { get; }
        string Info(bool details);
        bool HasDetails { get; }
        bool CanReset { get; }
        void Reset();
    }
}
