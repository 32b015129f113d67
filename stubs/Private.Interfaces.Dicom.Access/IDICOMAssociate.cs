// Stand-in for the platform interface of a DICOM connection that sets up associations: request, wait for, accept or reject one.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMAssociate
    {
        bool Associate(IDICOMAssociateDescriptor dicomDesc);

        IDICOMAssociateDescriptor WaitForAssociate(ITCPIPNetworkConnection connection, uint ARTIMTimeoutSeconds);

        bool FinishAssociate(IDICOMAssociateDescriptor dicomDesc);

        void RejectAssociate(byte rejectResult, byte rejectSource, byte rejectReason);

        IDICOMAssociateDescriptor AssociateDescriptor { get; }

        /// <summary>Aborts the association (A-ABORT).</summary>
        void Abort();

        /// <summary>Aborts the association with the reason (PS3.8 9.3.8).</summary>
        void Abort(byte abortReason);

        /// <summary>Releases the association in order (A-RELEASE).</summary>
        void Release();
    }
}
