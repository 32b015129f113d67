// Stand-in for the platform's DICOM-to-PIIM import processor: each pull reads the next object the source connection (a normalized one: its native connection) received (one composite per C-STORE) and hands it on whole, as one leaf (transfer control START_STOP); the target repositories here store composites themselves.
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Process
{
    public class DICOM2PIIMProcessor : IDICOM2PIIMProcessor
    {
        private IDataSourceConnection source;
        private volatile bool stopped;

        public void Init(IDataSourceConnection sourceConnection, ITransferSettings transferSettings)
        {
            // A normalized (PIIM) source gives the DICOM objects it received through its native connection.
            IGetNativeRepositoryConnection normalized = sourceConnection as IGetNativeRepositoryConnection;
            source = normalized != null ? (IDataSourceConnection)normalized.NativeRepositoryConnection : sourceConnection;
            stopped = false;
        }

        /// <summary>The next received object (pullTag 0: under the target's root, pullStatus START_STOP, isLastObject true); null with pullStatus STOP and isLastObject false when the source has no more (no C-STORE to answer).</summary>
        public IDataObject PullObject(ref int pullTag, ref int pullStatus, ref bool isLastObject)
        {
            isLastObject = false;
            pullTag = 0;
            if (stopped || source == null)
            {
                pullStatus = TransferControlConstants.STOP;
                return null;
            }
            int parentSequenceNumber, transferControl;
            IDataObject received = source.PullObject(out parentSequenceNumber, out transferControl);
            pullStatus = received == null ? TransferControlConstants.STOP : TransferControlConstants.START_STOP;
            isLastObject = received != null;
            return received;
        }

        public void StopPullFromSource()
        {
            stopped = true;
        }
    }
}
