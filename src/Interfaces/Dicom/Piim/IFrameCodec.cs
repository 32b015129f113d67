using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Splits a multi-frame composite into normalized frame (or volume) objects and puts such objects back into
    /// a composite.
    /// </summary>
    public interface IFrameCodec
    {
        /// <summary>Adds to frames one normalized object per frame of the composite, made by the factory (or the broker alias) on the dictionary; attrTable holds the attributes to normalize.</summary>
        void CompositeToFrames(IDataObject compositeObject, ArrayList frames, IDataObjectFactory dataObjectFactory,
            string brokerAliasForNormalized, IDataDictionary dataDictForNormalized, UIntKeyDictionary<IDataAttribute> attrTable);

        /// <summary>Puts the normalized frame objects back into the composite.</summary>
        void FramesToComposite(IList normalisedVector, IDataObject composite);
    }
}
