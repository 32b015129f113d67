// Stand-in for the platform's access to the attributes an object already holds, without loading more from its repository.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IDataObjectCheapAccess
    {
        IList AttributesCheap { get; }
        uint[] AttributeTagsCheap { get; }
    }
}
