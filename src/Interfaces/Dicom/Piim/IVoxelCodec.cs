using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Splits the spectroscopy data of a composite into normalized voxel objects and puts them back.
    /// </summary>
    public interface IVoxelCodec
    {
        /// <summary>The normalized voxel objects of the composite.</summary>
        IList CompositeToVoxels(IDataObject compositeObject, string brokerAliasForNormalized, IDataDictionary dataDictForNormalized,
            IDataObjectFactory dataObjectFactory, UIntKeyDictionary<IDataAttribute> attrTable);

        /// <summary>Puts the voxel objects back into the composite.</summary>
        void VoxelsToComposite(IList voxelList, IDataObject composite);
    }
}
