// Stand-in for the platform's interface of a series that may hold images of several kinds, split into one series per kind on request.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface ISplitMixedSeries
    {
        bool SplitMixedSeries { get; set; }
        bool IsMixedSeries { get; set; }
        /// <summary>The series the mixed series splits into.</summary>
        IList LoadMixedSeries();
    }
}
