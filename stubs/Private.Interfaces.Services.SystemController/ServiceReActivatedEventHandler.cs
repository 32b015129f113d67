// Stand-in for the platform's service control: told the id of a service that was started again, so its clients register anew.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.SystemController
{
    public delegate void ServiceReActivatedEventHandler(string serviceId);
}
