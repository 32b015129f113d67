// Stand-in for the platform's broker-context interface: a component that knows the broker context its classes are made in.
// Stand-in for the platform's broker-context interface: the broker context an object creates its helpers from.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IBrokerContext
    {
        string BrokerContext { get; set; }
    }
}
