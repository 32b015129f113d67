// Stand-in for the platform's presentation-state utilities: splits a presentation state by the series it references, and makes the presentation state (window, rescale) that displays an image.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Process
{
    public class PresentationStateUtilities : IPresentationStateUtilities
    {
        private const uint ReferencedSeriesSequenceTag = 0x00081115u;
        private static readonly uint[] DisplayTags = { 0x00281050u, 0x00281051u, 0x00281052u, 0x00281053u };

        /// <summary>One presentation state per item of its Referenced Series Sequence, each a copy with only that item; one that references at most one series is returned as it is.</summary>
        public IList<IDataObject> SplitPresentationState(IDataObject presentationState, IDataObjectFactory factory)
        {
            var split = new List<IDataObject>();
            IDataObject[] series = DAIUtil.GetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag);
            if (series == null || series.Length <= 1)
            {
                split.Add(presentationState);
                return split;
            }
            foreach (IDataObject item in series)
            {
                IDataObject part = factory.CreateDataObject(presentationState.Type);
                foreach (uint tag in presentationState.AttributeTags)
                    if (tag != ReferencedSeriesSequenceTag)
                        DataObjectUtil.CopyAttribute(presentationState, part, tag);
                DAIUtil.SetDataObjectArrayValue(part, ReferencedSeriesSequenceTag, new[] { item });
                split.Add(part);
            }
            return split;
        }

        /// <summary>The window and rescale values of the template where it has them, else of the image.</summary>
        public void CreateImageSpecificPresentationState(IDataObject image, IDataObject template, out IDataObject presentationState)
        {
            presentationState = DataItemsFactoryUtil.CreateIDataObject();
            presentationState.Init("PresentationState");
            foreach (uint tag in DisplayTags)
            {
                IDataObject source = template != null && template.HasAttribute(tag) ? template : image;
                if (source.HasAttribute(tag))
                    DataObjectUtil.CopyAttribute(source, presentationState, tag);
            }
        }
    }
}
