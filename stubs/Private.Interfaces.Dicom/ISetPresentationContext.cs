// Stand-in for the platform interface of a network repository or connection given the presentation contexts to propose instead of the configured ones.
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface ISetPresentationContext
    {
        IPresentationContext[] PresentationContexts { set; }
    }
}
