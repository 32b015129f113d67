using System;
using System.Collections.Generic;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Class to extract info from DICOM in file format, until encountering the first following object.
    /// For instance, until the first non-meta attribute, or reached a specified tag on meta header.
    /// Input stream will be automatically closed when done.
    /// </summary>
    public class DICOMTagExtractor :IDICOMTagExtractor
    {
        private List<uint> tagsToExtract;
        private DICOMDataObjectInputStream dicomDataObjectInputStream;

        /// <summary>
        /// Extract designated tags from DICOM file format stream.
        /// Stream will be automatically closed when done.
        /// </summary>
        /// <param name="interestedTags">If null, then caller is interested in all tags.</param>
        public IDataObject ExtractFromDICOM(System.IO.Stream stream, uint[] interestedTags)
        {
            StreamToByteInputStreamConverter inputStream = new StreamToByteInputStreamConverter(stream);
            IDataObject extractedDicomDataObject = null;


            try
            {
                dicomDataObjectInputStream = new DICOMDataObjectInputStream(inputStream, DAIDictionaryUtil.DICOMDictionary);

                if (interestedTags != null)
                {
                    tagsToExtract = new List<uint>(interestedTags);
                    // The sort is what makes tagsToExtract[Count - 1] the largest requested tag,
                    // which is where reading pauses later on.
                    tagsToExtract.Sort();
                }
                else
                {
                    tagsToExtract = null;
                }

                extractedDicomDataObject = ReadDataObject();


            }
            finally
            {

                try
                {
                    // Errors from closing the stream are swallowed so they cannot hide an
                    // exception from reading or replace the result.
                    inputStream.Close();
                }
                catch
                {

                }
            }
            return extractedDicomDataObject;
        }



        private IDataObject ReadDataObject()
        {
            IDataObject dicomDataObject = new DICOMDataObject();
            dicomDataObject.Init((string)null);

            //check if has 128 preamble
            bool has128Preamble = dicomDataObjectInputStream.SkipDICOMPreamble();

            if (has128Preamble)
            {
                IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
                // When a preamble is found, the meta header is read as explicit VR little endian.
                // The real transfer syntax for the dataset is only known once tag 0x00020010 has
                // been read.
                transferSyntax.InitFromUID("1.2.840.10008.1.2.1");
                dicomDataObjectInputStream.TransferSyntax = transferSyntax;
            }
            else
            {
                dicomDataObjectInputStream.DetermineTransferSyntax();
            }

            //take out meta header first
            dicomDataObjectInputStream.PauseAfterMetaHeader();
            // This first read stops after the meta header. That lets the encoding be switched
            // before the dataset is read into the same object.
            dicomDataObjectInputStream.ReadDataObject((IDataObjectModify)dicomDataObject);

            string transferSyntaxUID = null;
            // Tag 0x00020010 holds the transfer syntax UID. It is only used when exactly one value
            // is present; otherwise the syntax is worked out from the data itself.
            string[] uids = ((IDataObjectReadAccess)dicomDataObject).GetString(0x00020010);
            if (uids != null && uids.Length == 1)
                transferSyntaxUID = uids[0];

            if (!string.IsNullOrEmpty(transferSyntaxUID))
            {
                IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
                transferSyntax.InitFromUID(transferSyntaxUID);
                dicomDataObjectInputStream.TransferSyntax = transferSyntax;
            }
            else
            {
                dicomDataObjectInputStream.DetermineTransferSyntax();
            }

            dicomDataObjectInputStream.DecodeValuesOnTheFly = false;

            //pause after the last tag we want to extract

            if (tagsToExtract != null)
            {
                // Sorting the requested tags ascending makes the last element the highest tag, so
                // reading stops once that tag is passed. An empty array would throw here because
                // index Count - 1 is -1.
                dicomDataObjectInputStream.PauseAfterAttribute = (int)tagsToExtract[tagsToExtract.Count - 1];
            }

            dicomDataObjectInputStream.ReadDataObject((IDataObjectModify)dicomDataObject);

            //remove unwanted tags
            if (tagsToExtract != null)
            {
                uint[] tagsInObject = dicomDataObject.AttributeTags;
                // The tag list is copied to an array before the loop, so removing tags while
                // iterating does not change the sequence being walked. Meta header tags that were
                // not requested are removed as well.
                foreach (uint tag in tagsInObject)
                {
                    if (!tagsToExtract.Contains(tag))
                    {
                        ((IDataObjectWriteAccess)dicomDataObject).RemoveTag(tag);
                    }
                }
            }

            return dicomDataObject;
        }
    }
}
