// Stand-in for the platform's configuration access interface under its configurables namespace: the same interface as Private.Interfaces.Config.Setting's (the configuration access layer implements both).
namespace Zentevik.EvvaVex.Private.Configurables.Interfaces
{
    public interface IConfigurationAccessLayer : Zentevik.EvvaVex.Private.Interfaces.Config.Setting.IConfigurationAccessLayer
    {
    }
}
