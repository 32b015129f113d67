// Stand-in for the platform interface that composes the configuration of one DICOM association from the local node's and the peer's network repository settings.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
    public interface IComposeConfigSettings
    {
        void Init(IDataDictionary configurationDictionary);

        /// <summary>The configuration an SCU association uses: the peer's settings with the local node as local definition; defaultSOPs when the peer lists no presentation contexts.</summary>
        IDataObject ComposeDICOMNetworkSCURepositories(IDataObject localRepository, IDataObject remoteRepository, string[] defaultSOPs);

        /// <summary>The configuration an SCP association uses: the called (local) entry with the calling peer's settings as peer; defaultSOPs when none are listed.</summary>
        IDataObject ComposeDICOMNetworkSCPRepositories(IDataObject calledRepository, IDataObject callingRepository, string[] defaultSOPs);
    }
}
