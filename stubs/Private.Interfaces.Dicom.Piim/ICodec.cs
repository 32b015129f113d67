// Stand-in for the platform's codec interface between composite (DICOM) objects and normalized (PIIM) objects.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface ICodec
    {
        /// <summary>The normalized objects of the composite, made by the broker under the alias.</summary>
        IList CompositeToNormalized(IDataObject compositeObject, string brokerAliasForNormalized);

        /// <summary>The normalized objects of the composite, made by the factory.</summary>
        IList CompositeToNormalized(IDataObject compositeObject, IDataObjectFactory dataObjectFactory);

        /// <summary>The composites of the normalized objects (root to leaf), made by the factory.</summary>
        IDataObject[] NormalizedToComposite(IList normalizedObjects, IDataObjectFactory dataObjectFactory);

        /// <summary>Whether the normalized object is a leaf (an image-level object) of the hierarchy.</summary>
        bool IsLeafObject(IDataObject normDataObject);
    }
}
