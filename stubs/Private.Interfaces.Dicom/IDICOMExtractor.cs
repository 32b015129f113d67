// Stand-in for the platform interface of the DICOM extractor (a data set read from a stream while its bytes are copied on, then normalized).
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMExtractor
    {
        /// <summary>Sets up the dictionaries: the standard DICOM one with the target dictionary as a secondary one.</summary>
        void Init(IDataDictionary theTargetDataDictionary);

        /// <summary>Reads the data set of inputStream (in transferSyntax) into composite, copying every byte read to outPutStream,
        /// whose data set starts at offsetInOutputStream.</summary>
        void BuildComposite(IDataObject composite, IByteInputStream inputStream, IByteOutputStream outPutStream, string transferSyntax, int offsetInOutputStream);

        /// <summary>The normalized instances of the composite.</summary>
        IList CompositeToNormalized(IDataObject composite, IDataObject configurationData, IDataObjectFactory dataObjectFactory);
    }
}
