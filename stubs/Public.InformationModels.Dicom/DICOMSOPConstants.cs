// Stand-in for the platform's SOP class facts: which SOP classes hold objects made by a modality and which hold derived, non-image objects.
using System;
using System.Collections;
using System.IO;

namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DICOMSOPConstants
    {
        public const string dicomVerificationClassUID = "1.2.840.10008.1.1";
        public const string dicomFindPatientRootSOPClassUID = "1.2.840.10008.5.1.4.1.2.1.1";
        public const string dicomMovePatientRootSOPClassUID = "1.2.840.10008.5.1.4.1.2.1.2";
        public const string dicomFindStudyRootSOPClassUID = "1.2.840.10008.5.1.4.1.2.2.1";
        public const string dicomMoveStudyRootSOPClassUID = "1.2.840.10008.5.1.4.1.2.2.2";
        public const string dicomFindPatientStudyOnlySOPClassUID = "1.2.840.10008.5.1.4.1.2.3.1";
        public const string dicomMovePatientStudyOnlySOPClassUID = "1.2.840.10008.5.1.4.1.2.3.2";
        /// <summary>Modality Performed Procedure Step SOP class.</summary>
        public const string mppsSOPClassUID = "1.2.840.10008.3.1.2.3.3";

        /// <summary>Storage SOP classes (PS3.4 annex B) whose objects are not modality images: presentation states, structured reports and key objects, raw data and registrations, encapsulated documents, RT structure sets, plans and records.</summary>
        private static readonly string[] NonModalityPrefixes =
        {
            "1.2.840.10008.5.1.4.1.1.11.", "1.2.840.10008.5.1.4.1.1.88.", "1.2.840.10008.5.1.4.1.1.66",
            "1.2.840.10008.5.1.4.1.1.104.", "1.2.840.10008.5.1.4.1.1.481.3", "1.2.840.10008.5.1.4.1.1.481.4",
            "1.2.840.10008.5.1.4.1.1.481.5", "1.2.840.10008.5.1.4.1.1.481.6", "1.2.840.10008.5.1.4.1.1.481.7",
            "1.2.840.10008.5.1.4.1.1.481.8", "1.2.840.10008.5.1.4.1.1.481.9"
        };

        /// <summary>The object type of the non-image leaves of a series of the modality (PS3.3 C.7.3.1.1.1 defined terms), or null for an image modality.</summary>
        public static string GetNonImageLeafTypeFromModality(string modality)
        {
            switch (modality == null ? null : modality.Trim().ToUpperInvariant())
            {
                case "PR": return "PresentationState";
                case "SR": return "SRDocument";
                case "KO": return "KOSDocument";
                case "REG": return "SpatialRegistration";
                case "RTSTRUCT": return "RTStructureSet";
                case "RTPLAN": return "RTPlan";
                case "RTDOSE": return "RTDose";
                case "DOC": return "EncapsulatedPDF";
                default: return null;
            }
        }

        /// <summary>The Modality (0008,0060) values of the series of an object type: "A" or "A|B"; for a type "XXSeries" the modality XX when it is a defined term (PS3.3 C.7.3.1.1.1); null when the type names none.</summary>
        public static string GetModalityValueFromSeries(string seriesType)
        {
            if (seriesType == null) return null;
            string type = seriesType.Trim().ToUpperInvariant();
            switch (type)
            {
                case "PRESENTATIONSERIES": case "PRESENTATIONSTATESERIES": return "PR";
                case "SRSERIES": case "SRDOCUMENTSERIES": return "SR|KO";
                case "KOSSERIES": return "KO";
                case "SPATIALREGISTRATIONSERIES": return "REG";
                case "ENCAPSULATEDPDFSERIES": case "EMBEDDEDDOCUMENTSERIES": return "DOC";
                case "RAWDATASERIES": return "OT";
                case "PETSERIES": return "PT";
                case "SCSERIES": return "OT";
            }
            if (!type.EndsWith("SERIES")) return null;
            string modality = type.Substring(0, type.Length - "SERIES".Length);
            return Array.IndexOf(ModalityTerms, modality) >= 0 ? modality : null;
        }

        private static readonly string[] ModalityTerms =
        {
            "CR", "CT", "MR", "NM", "US", "OT", "XA", "RF", "DX", "MG", "IO", "PX", "PT", "ES", "SM", "XC", "GM", "OP", "RG", "BI", "HD", "ECG", "EPS", "IVUS", "OCT", "RTIMAGE", "RTDOSE", "RTSTRUCT", "RTPLAN", "RTRECORD", "AU", "SEG", "LS", "OPT"
        };

        public static bool IsNonModalitySopClass(string sopClassUID)
        {
            if (string.IsNullOrEmpty(sopClassUID)) return false;
            string uid = sopClassUID.Trim();
            foreach (string prefix in NonModalityPrefixes)
                if (uid.StartsWith(prefix, StringComparison.Ordinal) || uid + "." == prefix) return true;
            return false;
        }
    

        /// <summary>SOP classes an SCU association proposes when the peer's configuration lists none (PS3.4): verification, storage, query/retrieve, worklist, MPPS, storage commitment, print.</summary>
        public static readonly string[] dicomACPDefaultNetworkSCUSOPs =
        {
            "1.2.840.10008.1.1", "1.2.840.10008.5.1.4.1.1.1", "1.2.840.10008.5.1.4.1.1.2", "1.2.840.10008.5.1.4.1.1.4",
            "1.2.840.10008.5.1.4.1.1.7", "1.2.840.10008.5.1.4.1.1.6.1", "1.2.840.10008.5.1.4.1.1.12.1", "1.2.840.10008.5.1.4.1.1.11.1",
            "1.2.840.10008.5.1.4.1.2.1.1", "1.2.840.10008.5.1.4.1.2.1.2", "1.2.840.10008.5.1.4.1.2.2.1", "1.2.840.10008.5.1.4.1.2.2.2",
            "1.2.840.10008.5.1.4.1.2.3.1", "1.2.840.10008.5.1.4.1.2.3.2", "1.2.840.10008.5.1.4.31", "1.2.840.10008.3.1.2.3.3",
            "1.2.840.10008.1.20.1", "1.2.840.10008.5.1.1.9", "1.2.840.10008.5.1.1.18"
        };

        /// <summary>SOP classes an SCP association accepts when its configuration lists none: verification, storage, query/retrieve, storage commitment.</summary>
        public static readonly string[] dicomACPDefaultNetworkSCPSOPs =
        {
            "1.2.840.10008.1.1", "1.2.840.10008.5.1.4.1.1.1", "1.2.840.10008.5.1.4.1.1.2", "1.2.840.10008.5.1.4.1.1.4",
            "1.2.840.10008.5.1.4.1.1.7", "1.2.840.10008.5.1.4.1.1.6.1", "1.2.840.10008.5.1.4.1.1.12.1", "1.2.840.10008.5.1.4.1.1.11.1",
            "1.2.840.10008.5.1.4.1.2.1.1", "1.2.840.10008.5.1.4.1.2.1.2", "1.2.840.10008.5.1.4.1.2.2.1", "1.2.840.10008.5.1.4.1.2.2.2",
            "1.2.840.10008.5.1.4.1.2.3.1", "1.2.840.10008.5.1.4.1.2.3.2", "1.2.840.10008.1.20.1"
        };

        /// <summary>The image object types a multi-format (bitmap, movie) export writes: single-frame and multi-frame images and their frames.</summary>
        public static readonly string[] supportedMultiFormatImageTypes = { "SFImage", "MFImage", "Frame", "Image" };

        /// <summary>The storage SOP classes (PS3.4 annex B) of the SOP class table, which a media repository accepts.</summary>
        public static readonly System.Collections.IList dicomAllACPSOPs = StorageSopClasses();

        /// <summary>The DICOM object type of each storage SOP class, as the standard dictionary maps it.</summary>
        public static readonly System.Collections.Hashtable sopToDICOMObjectHash = SopTypes();

        private static System.Collections.IList StorageSopClasses()
        {
            System.Collections.ArrayList sops = new System.Collections.ArrayList();
            foreach (string uid in SOPUtil.SopClassUIDs)
                if (uid.StartsWith("1.2.840.10008.5.1.4.1.1.", StringComparison.Ordinal)) sops.Add(uid);
            return sops;
        }

        private static System.Collections.Hashtable SopTypes()
        {
            System.Collections.Hashtable table = new System.Collections.Hashtable();
            foreach (string uid in StorageSopClasses())
                table[uid] = Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels.StandardDataDictionary.Instance.SopClassUIDToDataObjectType(uid);
            return table;
        }

        /// <summary>Whether instances of the SOP class are multi-frame images: the PIIM dictionary maps it to a type derived from "MFImage".</summary>
        public static bool IsMultiFrameComposite(string sopClassUID)
        {
            Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels.StandardDataDictionary piim =
                Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.PIIMDictionary as Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels.StandardDataDictionary;
            string type = piim == null ? null : piim.SopClassUIDToDataObjectType(sopClassUID);
            return type != null && Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.MultiFrameUtils.IsMultiFrameImage(type, piim);
        }

        /// <summary>Object types of the platform's own (PIIM) information model by SOP class UID; this stand-in has none.</summary>
        public static readonly Hashtable sopToPIIMObjectHash = new Hashtable();

        /// <summary>The modality of a non-image leaf object type (the inverse of GetNonImageLeafTypeFromModality); null for other types.</summary>
        public static string GetModalityValueFromPiimObject(string piimObjectType)
        {
            foreach (string modality in new[] { "PR", "SR", "KO", "REG", "RTSTRUCT", "RTPLAN", "RTDOSE", "DOC" })
                if (GetNonImageLeafTypeFromModality(modality) == piimObjectType) return modality;
            return null;
        }
    
        /// <summary>The storage SOP class whose object type has the name (case ignored), or null when none has.</summary>
        public static string GetSOPClassUID(string imageType)
        {
            foreach (string uid in dicomAllACPSOPs)
            {
                object type = sopToDICOMObjectHash[uid];
                if (type != null && string.Equals((string)type, imageType, StringComparison.OrdinalIgnoreCase)) return uid;
            }
            return null;
        }

        /// <summary>A storage SOP class of objects made by a modality (not a presentation state, report, document, registration or RT object).</summary>
        public static bool IsModalitySopClass(string sopClassUID)
        {
            return !string.IsNullOrEmpty(sopClassUID) && dicomAllACPSOPs.Contains(sopClassUID.Trim()) && !IsNonModalitySopClass(sopClassUID);
        }

        /// <summary>The series type of the platform's information model for the modality: its own type (modality + "Series") when the model defines one, else "GeneralSeries".</summary>
        public static string GetPiimSeries(string modality)
        {
            string type = modality.Trim().ToUpperInvariant() + "Series";
            try
            {
                if (Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.PIIMDictionary.GetObjectTypeDefinition(type) != null) return type;
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.NotPresentException)
            {
            }
            return "GeneralSeries";
        }

        /// <summary>Series types of the information model that hold no modality images (presentation states, reports, key objects, registrations, RT objects, documents, raw data).</summary>
        public static bool IsNonModalitySeriesType(string seriesType)
        {
            if (seriesType == null || !seriesType.EndsWith("Series", StringComparison.Ordinal)) return false;
            string leafType = seriesType.Substring(0, seriesType.Length - "Series".Length);
            return leafType == "RawData" || leafType == "EmbeddedDocument" || GetModalityValueFromPiimObject(leafType) != null;
        }
}
}
