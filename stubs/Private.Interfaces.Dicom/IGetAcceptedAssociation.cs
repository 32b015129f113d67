// Stand-in for the platform's DICOM network interface: the association the peer accepted and the SOP classes it accepted on it.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IGetAcceptedAssociation
    {
        IDataObject AcceptedAssociation { get; }
        IList AssociatedSOPs { get; }
        /// <summary>The SOP classes the peer rejected.</summary>
        IList RejectedSOPs { get; }
    }
}
