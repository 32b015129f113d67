/*
 * Maps DICOM value representation codes to the verifier objects that check values of each
 * representation. InitializeContents fills the table through BuildUpVerifiersTable. Each verifier
 * is stored under the string that dicomVRStrings holds at that representation's enum index. Twelve
 * representations get an entry, and any representation not listed here has none. The four plain
 * text representations share DICOMVRStringAttributeValueVerifier with different limits.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;


namespace   Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject.Properties
{
    public class DICOMRepresentationVerifiersBundle: PropertyBundle
    {
        /// <summary>
        /// Each assignment goes through the bundle's indexer, so a repeated key would replace the
        /// earlier verifier. One new instance is created per representation, and none are shared
        /// between keys.
        /// </summary>
        private void BuildUpVerifiersTable()
        {
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.AE]] = new DICOMVRApplicationEntityAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.AS]] = new DICOMVRPatientAgeAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.CS]] = new DICOMVRCodeStringAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.DA]] = new DICOMVRDateAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.DT]] = new DICOMVRDateTimeAttributeValueVerifier();
            // The arguments are the maximum length and whether control characters are refused. LO
            // and SH (64 and 16) refuse them, while LT and ST (10240 and 1024) allow them.
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.LO]] = new DICOMVRStringAttributeValueVerifier(64, true);
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.LT]] = new DICOMVRStringAttributeValueVerifier(10240, false);
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.PN]] = new DICOMVRPersonNameAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.SH]] = new DICOMVRStringAttributeValueVerifier(16, true);
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.ST]] = new DICOMVRStringAttributeValueVerifier(1024, false);
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.TM]] = new DICOMVRTimeAttributeValueVerifier();
            this[DicomValueRepresentationStrings.dicomVRStrings[(int)DicomValueRepresentation.UI]] = new DICOMVRUniqueIdentifierAttributeValueVerifier();
        }

        /**
         * Interface ISelfInitializingBundle
         */
        public override void InitializeContents()
        {
            BuildUpVerifiersTable();
        }
    }
}
