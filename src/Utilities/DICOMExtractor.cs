using System.Collections;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Class implementing DICOM data element parsing functionality into a DAI IDataObject and vice versa
    /// </summary>
    public class DICOMExtractor : IDICOMExtractor
    {
        /// <summary>
        /// Data Dictionary used to build DataObject from DICOM file
        /// </summary>
        private IDataDictionary dataDictionary;

        /// <summary>
        /// Data Dictionary used to return the composite with the target tags
        /// </summary>
        private IDataDictionary targetDataDictionary;
        
        /// <summary>
        /// The init. Sets the reference to the object descriptors and the object factory
        /// </summary>
        /// <param name="theTargetDataDictionary">The the target data dictionary.</param>
        public void Init(IDataDictionary theTargetDataDictionary)
        {
            // Init must run before BuildComposite: both the reader and the composite are built
            // from the dictionary set up here, and it is null until then.
            IDataDictionary tempDataDictionary = DAIDictionaryUtil.DICOMDictionary;

            // The secondary-dictionary step below casts to IMultiDataDictionary, so the DICOM
            // dictionary is used directly only when it already supports that.
            if (tempDataDictionary is IMultiDataDictionary)
            {
                dataDictionary = tempDataDictionary;
            }
            else
            {
                // Wrapping the standard dictionary keeps its entries as the primary source while
                // allowing a target dictionary to be added below.
                IMultiDataDictionary multiDataDictionary = new MultiDataDictionary();
                multiDataDictionary.Init(DAIDictionaryUtil.DICOMDictionary);
                dataDictionary = (IDataDictionary)multiDataDictionary;
            }

            // A null target leaves the merged dictionary holding only standard DICOM entries.
            if (theTargetDataDictionary != null)
            {
                ((IMultiDataDictionary)dataDictionary).AddSecondaryDataDictionary(theTargetDataDictionary);
            }

            // Kept separately so normalization can use the target tags alone rather than the
            // merged set.
            targetDataDictionary = theTargetDataDictionary;
        }

        /// <summary>
        /// Builds the composite from the input stream.
        /// </summary>
        /// <param name="composite">The composite.</param>
        /// <param name="inputStream">The input stream.</param>
        /// <param name="outPutStream">The output stream.</param>
        /// <param name="transferSyntax">The transfer syntax.</param>
        /// <param name="offsetInOutputStream">The offset in output stream.</param>
        public void BuildComposite(IDataObject composite, IByteInputStream inputStream, IByteOutputStream outPutStream, string transferSyntax, int offsetInOutputStream)
        {
            // The stream reader and the composite must share the same merged dictionary, so tags
            // from the target dictionary are recognized while reading.
            DICOMReadWriteStream reader = new DICOMReadWriteStream(inputStream, transferSyntax, outPutStream, offsetInOutputStream, dataDictionary);
            ((IPkgDataObject)composite).Init(null, dataDictionary);
            // The composite is initialized before reading, so whatever the passed object held is
            // replaced by the stream contents.
            reader.ReadDataObject((IDataObjectModify)composite);
        }

        /// <summary>
        /// Converts the composite to normalized.
        /// </summary>
        /// <param name="composite">The composite.</param>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="dataObjectFactory">The data object factory.</param>
        /// <returns> returns list of normalized instances</returns>
        public IList CompositeToNormalized(IDataObject composite, IDataObject configurationData, IDataObjectFactory dataObjectFactory)
        {
            // The codec is given the target and standard dictionaries as separate arguments, not
            // the merged one built in Init.
            ICodec codecConnectivity = new PMSDICOMCodec(targetDataDictionary, DAIDictionaryUtil.DICOMDictionary, null);
            ((IConfiguration)codecConnectivity).ConfigurationData = configurationData;
            ((PMSDICOMCodec)codecConnectivity).ConvertPixelData = false;
            // Pixel data is left unconverted because ConvertPixelData was turned off just before
            // this call.
            IList instances = codecConnectivity.CompositeToNormalized(composite, dataObjectFactory);
            return instances;
        }
    }
}
