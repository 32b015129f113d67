// Stand-in for the platform's broker-context interface: a component that knows the broker context its classes are made in.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IBrokerContext
    {
        string BrokerContext { get; set; }
    }
}
