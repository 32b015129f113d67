// Stand-in for the platform's attribute converter (presentation-state processing): brings a normalized (PIIM) image or presentation state into its DICOM form in place: the attributes of the levels above it that it lacks, and for an image the window of the presentation state applied.
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Process
{
    public class AttributeConverter : IAttributeConverter
    {
        private const uint SoftcopyVOILUTSequenceTag = 0x00283110u, WindowCenterTag = 0x00281050u, WindowWidthTag = 0x00281051u;

        /// <summary>The processing mode's defaults (no configured conversions) are all this stand-in applies.</summary>
        public void Init(int processingMode, TransferSettings settings)
        {
        }

        /// <summary>The image gets the attributes of its patient, study and series levels, and the window of the presentation state when that is another object.</summary>
        public void Convert(IDataObject image, IDataObject presentationState)
        {
            AddUpperLevels(image);
            IDataObject[] window = presentationState == image ? null : DAIUtil.GetDataObjectArrayValue(presentationState, SoftcopyVOILUTSequenceTag);
            if (window != null && window.Length > 0)
            {
                DataObjectUtil.CopyAttribute(window[0], image, WindowCenterTag);
                DataObjectUtil.CopyAttribute(window[0], image, WindowWidthTag);
            }
        }

        public void ConvertPresentationState(IDataObject presentationState)
        {
            AddUpperLevels(presentationState);
        }

        /// <summary>Each attribute of a level above (nearest first) that the object does not hold itself.</summary>
        private static void AddUpperLevels(IDataObject dataObject)
        {
            IHierarchicalDataObject hierarchical = dataObject as IHierarchicalDataObject;
            for (IHierarchicalDataObject level = hierarchical == null ? null : hierarchical.Parent; level != null; level = level.Parent)
                foreach (uint tag in level.AttributeTags)
                    if (!dataObject.HasAttribute(tag))
                        DataObjectUtil.CopyAttribute(level, dataObject, tag);
        }
    }
}
