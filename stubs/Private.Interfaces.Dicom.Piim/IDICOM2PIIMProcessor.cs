// Stand-in for the platform's DICOM-to-image-model processor interface: pulls the objects of a source connection one by one.
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IDICOM2PIIMProcessor
    {
        void Init(IDataSourceConnection sourceConnection, ITransferSettings transferSettings);

        /// <summary>The next object of the source; pullTag, pullStatus and isLastObject tell about it.</summary>
        IDataObject PullObject(ref int pullTag, ref int pullStatus, ref bool isLastObject);

        void StopPullFromSource();
    }
}
