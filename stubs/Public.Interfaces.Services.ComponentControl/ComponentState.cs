// Stand-in for the platform's component-control state of a service component.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl
{
    public enum ComponentState
    {
        Unknown
    }
}
