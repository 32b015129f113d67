using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using DataType = Zentevik.EvvaVex.Public.InformationModels.Dicom.DataType;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Utility class to help handle DICOM data.
    /// </summary>
    public class DICOMUtils
    {
        /// <summary>
        /// Mandatoriness of an attribute that an object type defines as optional (0 mandatory,
        /// 2 conditional, 4 optional).
        /// </summary>
        public const int Mandatoriness_Optional = 4;

        /// <summary>
        /// Cache from series type name to the SOP class UIDs of its child object types, keyed
        /// without regard to case. It is filled lazily by GetSOPClassForSeries and has no locking.
        /// </summary>
        private static Dictionary<String, StringHashSet> seriesToSopClasses;

        /// <summary>
        /// This method determines the identifying tags for the given 'data object'.
        /// </summary>
        public static uint [] GetIdentifyingTags (IDataDictionary dataDictionary,
                                                  String         objectType)
        {
            // The result always has exactly one tag. Callers such as HasEqualAttributeValues still
            // loop over the array, so they keep working if more tags are added.
            uint [] identifyingTags = new uint [1];

            // Type names are compared without regard to case and with the invariant culture, so
            // "patient" and "Patient" select the same tag. The dataDictionary argument is not used
            // for the lookup.
            if (String.
                Compare (objectType, "PATIENT", true, CultureInfo.InvariantCulture) ==
                0)
            {
                // A patient record is identified by a single attribute. Nothing else, such as the
                // name or birth date, takes part in the match.
                identifyingTags [0] = 0x00100020u;
            }
            else
            if (String.
                Compare (objectType, "STUDY", true, CultureInfo.InvariantCulture) ==
                0)
            {
                // Studies are identified by their instance UID. Unlike a study ID, this is
                // expected to be unique.
                identifyingTags [0] = 0x0020000Du;
            }
            else
            if (String.
                Compare (objectType, "SERIES", true, CultureInfo.InvariantCulture) ==
                0)
            {
                // Series are identified by their instance UID.
                identifyingTags [0] = 0x0020000Eu;
            }
            else
            if (String.
                Compare (objectType, "IMAGE", true, CultureInfo.InvariantCulture) ==
                0 ||
                String.
                Compare (objectType,
                         "PRESENTATION",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "OVERLAY",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "MODALITY LUT",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "VOI LUT",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "CURVE",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "VISIT",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "RESULTS",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "INTERPRETATION",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "STUDY COMPONENT",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "FILM SESSION",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "FILM BOX",
                         true,
                         CultureInfo.InvariantCulture) == 0 ||
                String.
                Compare (objectType,
                         "IMAGE BOX",
                         true,
                         CultureInfo.InvariantCulture) == 0)
            {
                // Every object type below series level, including presentation, overlay, LUT,
                // curve and film objects, is identified by its SOP instance UID.
                identifyingTags [0] = 0x00080018u;
            }
            else
            {
                // Any type not listed above is rejected rather than given a default tag.
                throw new NotPresentException ("GetIdentifyingTags: data object type '"
                                             + objectType + "'not supported.");
            }

            return identifyingTags;
        }

        /// <summary>
        /// This method returns an array of specific attribute values based on the type of the input data object.
        /// </summary>
        public static String []
        GetIdentifyingAttributes (IDataObject            dataObject,
                                  IDataDictionary        dataDictionary,
                                  out uint []            identifyingTags)
        {
            // Get the identifying tags first
            if (dataObject.IsKindOfType ("PATIENT"))
            {
                // Order matters here, because IsKindOfType may be true for more than one name. The
                // first type that matches decides which tags are used.
                identifyingTags = GetIdentifyingTags (dataDictionary, "PATIENT");
            }
            else
            if (dataObject.IsKindOfType ("STUDY"))
            {
                identifyingTags = GetIdentifyingTags (dataDictionary, "STUDY");
            }
            else
            if (dataObject.IsKindOfType ("SERIES"))
            {
                identifyingTags = GetIdentifyingTags (dataDictionary, "SERIES");
            }
            else
            if (dataObject.IsKindOfType ("IMAGE"))
            {
                identifyingTags = GetIdentifyingTags (dataDictionary, "IMAGE");
            }

            else
            if (dataObject.IsKindOfType("PRESENTATION"))
            {
                // Only these five types are accepted here, although GetIdentifyingTags supports
                // more names. An OVERLAY or CURVE object, for example, throws unless it is also a
                // kind of one of these five.
                identifyingTags = GetIdentifyingTags (dataDictionary, "PRESENTATION");
            }

            else
            {
                // The out parameter has to be assigned before the throw for the code to compile.
                // Callers never see this null.
                identifyingTags = null;
                throw new NotPresentException ("GetIdentifyingTags: data object of type '" 
                                             + dataObject.Type + "'not supported.");
            }

            String [] identifyingAttributes = new String [identifyingTags.Length];

            for (int i = 0; i < identifyingTags.Length; ++i)
            {
                // A value may be null when the attribute is absent. HasEqualAttributeValues treats
                // two nulls as equal.
                identifyingAttributes [i] = DAIUtil.
                                                GetStringValue (dataObject,
                                                                identifyingTags [i]);
            }

            return identifyingAttributes;
        }

        /// <summary>
        /// This method returns if all attribute values of the specified data object are equal to the specified values.
        /// </summary> 
        public static bool HasEqualAttributeValues (IDataObject dataObject,  
                                                    String []   givenAttributes,
                                                    uint []     identifyingTag)
        {
            // If the two arrays differ in length the result is false, with no exception.
            bool isEqual = false;

            if (identifyingTag.Length == givenAttributes.Length)
            {
                isEqual = true;

                // The loop stops at the first mismatch. The try covers only the loop body, so a
                // NotPresentException for one tag ends the comparison as not equal.
                for (int i = givenAttributes.Length, j = 0; isEqual && j < i; ++j)
                try
                {
                    String val1 = givenAttributes [j];
                    String val2 = DAIUtil.GetStringValue (dataObject, identifyingTag [j]);

                    // Two missing values count as a match. Otherwise the comparison is an
                    // ordinal-free CompareTo, which is case-sensitive, unlike the type-name
                    // checks.
                    isEqual = ((val2 == null && val1 == null) || 
                               (val2 != null && val1 != null && val2.CompareTo(val1) == 0)) ;
                }
                catch (NotPresentException)
                {
                    isEqual = false;
                }            
            }

            return isEqual;
        }

        /// <summary>
        /// This method compares the given two objects on their 'identifying attributes'.
        /// </summary>
        /// <remarks>
        /// Identifying attributes are the attributes, which actually identifies a
        /// particular DICOM object. This set of identifying attributes is different
        /// for different types of object.
        /// </remarks>
        /// <seealso cref="GetIdentifyingAttributes"/>
        /// <seealso cref="HasEqualAttributeValues"/>
        public static bool 
        EqualIdentifyingAttributes (IDataObject dataObjectOne, IDataObject dataObjectTwo)
        {
            String typeOne  = dataObjectOne.Type;
            // An object without a type cannot be matched. The result is false rather than an
            // exception.
            if (typeOne == null)
            {
                return false;
            }

            String typeTwo  = dataObjectTwo.Type;
            if (typeTwo == null)
            {
                return false;
            }

            // Objects of different types never have equal identifying attributes.
            if (String.Compare (typeTwo, typeOne, true) != 0)
            {
                return false;
            }

            IDataDictionary               dataDictionary = null;
            // The dictionary may stay null, which is acceptable because GetIdentifyingTags does
            // not read it.
            if (dataObjectOne is IGetDataDictionary)
            {
                dataDictionary = ((IGetDataDictionary) dataObjectOne).Dictionary;
            }

            uint [] identifyingTag;
            // The tags and values come from the first object only. The second object is then
            // checked against them, so an unsupported type of the first object throws here.
            String [] identifyingAttributes = DICOMUtils.
                                               GetIdentifyingAttributes (dataObjectOne, 
                                                                         dataDictionary,
                                                                         out identifyingTag);
            
            return HasEqualAttributeValues (dataObjectTwo, 
                                            identifyingAttributes, 
                                            identifyingTag);
        }

        /// <summary>
        /// Determines if the given SOP class UID is supported by PIIM as a presentation state
        /// </summary>
        /// <param name="sopClassUID">an input SOP class UID</param>
        /// <returns>returns true if it is a supported SOP class UID by PIIM and 
        ///          false if the SOP class uid is not supported
        /// </returns> 
        public static bool IsPIIMPresentationState(String sopClassUID)
        {
            if (sopClassUID == null)
            {
                return false;
            }

            // Accepts both the standard grayscale presentation state class and the specialised
            // one. The two methods below each test one of them separately.
            if (sopClassUID.Equals("1.2.840.10008.5.1.4.1.1.11.1") ||
                sopClassUID.Equals("1.3.46.670589.2.2.1.1"))
            {
                return true;
            }
            return false;
        }

        public static bool IsPIIMSpecialisedPresentationState(String sopClassUID)
        {
            if (sopClassUID == null)
            {
                return false;
            }

            if (sopClassUID.Equals("1.3.46.670589.2.2.1.1"))
            {
                return true;
            }
            return false;
        }
        public static bool IsDICOMPresentationState(String sopClassUID)
        {
            if (sopClassUID == null)
            {
                return false;
            }

            if (sopClassUID.Equals("1.2.840.10008.5.1.4.1.1.11.1"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks into the photometric interpretation and, for palette color data,
        /// sets the OW representation on the palette color lookup table data.
        /// </summary>
        public static IDataObject 
        ConvertLookupTableData (IDataObject dataObject)
        {
            // Photometric Interpretation, read as a string. The value is null when absent, and
            // String.Compare then returns nonzero, so nothing changes.
            String lutShape = DAIUtil.
                                  GetStringValue (dataObject,
                                                  0x00280004u);

            // Change representation of LUT data attributes only in case of palette color.
            if (String.Compare (lutShape, "PALETTE COLOR", true, CultureInfo.InvariantCulture) == 0)
            {
                // Only these three need special handling:
                uint [] attributeTags = new uint [] 
                { 
                    0x00281201u,
                    0x00281203u,
                    0x00281202u
                };

                // Only attributes that are present and are package attributes are changed. Missing
                // ones are skipped silently. The same object is returned after being modified in
                // place.
                for (int i = 0; i < attributeTags.Length; ++i)
                {
                    IPkgDataAttribute attribute = 
                            dataObject.GetAttribute (attributeTags [i])
                                                        as IPkgDataAttribute ;

                    if (attribute != null)
                    {
                        attribute.DICOMRepresentation = DataType.PackagerType.OW;
                    }
                }
            }

            return dataObject;
        }

        /// <summary>
        /// Generates a String value (up to 64 characters) representing PatientID for a DICOM .dcm file.
        /// </summary>
        public static String GeneratePatientId (IDataObject dataObject)
        {
            // Get values of interest
            String patientName    = DAIUtil.
                                  GetStringValue (dataObject,
                                                  0x00100010u);
            String patientBirthDate = DAIUtil.
                                       GetStringValue (dataObject,
                                                       0x00100030u);

            String patientId64char = null;

            // The fallback is used when either value is missing or empty. Its result is the two
            // optional tag values joined, then "_", then the study UID. A null studyInstanceUid is
            // concatenated as an empty string.
            if (patientName == null || patientName.Equals (String.Empty) ||
                patientBirthDate == null || patientBirthDate.Equals (String.Empty))
            {
                // Patient Id is empty, or cannot identify a unique patient with Patient ID and name.

                String studyInstanceUid = DAIUtil.
                                 GetStringValue (dataObject,
                                                 0x0020000Du);
          
                patientId64char = "";
                String studyDate = DAIUtil.
                                          GetStringValue (dataObject,
                                                          0x00080020u);
                if (!String.IsNullOrEmpty (studyDate))
                {
                    patientId64char += studyDate;
                }
                String studyTime = DAIUtil.
                                           GetStringValue (dataObject,
                                                           0x00080030u);
                if (!String.IsNullOrEmpty (studyTime))
                {
                    patientId64char += studyTime;
                }

                patientId64char = patientId64char
                                + "_"
                                + studyInstanceUid;
            }
            else
            {
                // Example: the values "123" and "DOE" give "EMPTYPatientID_123_DOE", which is 22
                // characters, so no truncation happens.
                patientId64char = "EMPTYPatientID_"
                                + patientName
                                + "_"
                                + patientBirthDate;

            }

            // Truncate if necessary
            int maxChar = 64;
            // The output is limited to 64 characters because truncation keeps the first 64. A
            // study UID near the end can be cut, which makes the generated IDs less unique.
            if (patientId64char.Length > maxChar)
            {
                patientId64char = patientId64char.Substring (0 ,maxChar);
            }
            
            if (LogEvent.unknown.isOn)
                Log.LogInfo (LogEvent.unknown, 
                             "Generated DICOM_PATIENT_ID value '" 
                           + patientId64char
                           + "'"
                            );

            return patientId64char;
            
        }

        // To avoid collisions in generated patient ids, a hash of the given
        // file name is used as an additional part of the patient id.
        public static String GeneratePatientId(IDataObject dataObject, String fileName)
        {
            // Get values of interest
            String patientName = DAIUtil.
                                  GetStringValue(dataObject,
                                                  0x00100010u);
            String patientBirthDate = DAIUtil.
                                       GetStringValue(dataObject,
                                                       0x00100030u);

            String patientId64char = null;

            if (patientName == null || patientName.Equals(String.Empty) ||
                patientBirthDate == null || patientBirthDate.Equals(String.Empty))
            {
                // Patient Id is empty, or cannot identify a unique patient with Patient ID and name.

                String studyInstanceUid = DAIUtil.
                                 GetStringValue(dataObject,
                                                 0x0020000Du);
                
                patientId64char = "";
                if (!String.IsNullOrEmpty(fileName))
                {
                    // The 32 hex characters plus "_" take up 33 of the 64 characters. This leaves
                    // 31 for the rest, so a long study UID is usually truncated.
                    patientId64char += GenerateMD5(fileName) + "_"; // MD5 to produces 32 char length string
                }

                String studyDate = DAIUtil.
                                          GetStringValue(dataObject,
                                                          0x00080020u);
                if (!String.IsNullOrEmpty(studyDate))
                {
                    patientId64char += studyDate;
                }
                String studyTime = DAIUtil.
                                           GetStringValue(dataObject,
                                                           0x00080030u);
                if (!String.IsNullOrEmpty(studyTime))
                {
                    patientId64char += studyTime;
                }

                patientId64char = patientId64char
                                + "_"
                                + studyInstanceUid;
            }
            else
            {
                // The file name is used only in the fallback branch. This branch gives the same
                // result as the one-argument overload.
                patientId64char = "EMPTYPatientID_"
                                + patientName
                                + "_"
                                + patientBirthDate;

            }

            // Truncate if necessary
            int maxChar = 64;
            if (patientId64char.Length > maxChar)
            {
                patientId64char = patientId64char.Substring(0, maxChar);
            }

            if (LogEvent.unknown.isOn)
                Log.LogInfo(LogEvent.unknown,
                             "Generated DICOM_PATIENT_ID value '"
                           + patientId64char
                           + "'"
                            );

            return patientId64char;

        }

        static String GenerateMD5(String strToHash)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();

            // The name is converted as ASCII, so non-ASCII characters become '?'. Different names
            // can then share a hash.
            byte[] hashedBytes = ASCIIEncoding.ASCII.GetBytes(strToHash);

            hashedBytes = md5Hasher.ComputeHash(hashedBytes);
            String md5name = "";
            foreach (byte b in hashedBytes)
            {
                // Each byte becomes two lowercase hex digits. The 16-byte digest gives exactly 32
                // characters.
                md5name = md5name + b.ToString("x2");
            }
            return md5name;
        }

        /// <summary>
        /// Check whether a data object is presentation state regardless of composition level
        /// </summary>
        /// <param name="anObject">anObject is an input object to be verified of its SOP Class UID against the known PS UIDs</param>
        /// <returns>returns true if it is a supported PS SOP class UID from  PIIM, false otherwise</returns> 

        public static bool IsPresentationState(IDataObject anObject)
        {
            String sopClassUid = null;
            if (anObject != null)
            {
                // A null object gives a null UID, and IsPIIMPresentationState then returns false.
                sopClassUid = DAIUtil.GetStringValue(anObject, 0x00080016u);
            }
            return IsPIIMPresentationState(sopClassUid);
        }

        #region Methods for mixed series determination and update - begin

        /// <summary>
        /// Computes if the SOP classes in the study are exhibiting mixed series scenario.
        /// </summary>
        public static bool HasMixedSeries(IHierarchicalDataObject studyObj, bool iterateToLeaf, bool updateDelegator )
        {
            // When iterateToLeaf is false and the study lacks the SOP classes attribute, the
            // result is null. IsMixedSeries treats that as not mixed.
            String[] sopClasses = UpdateSopClassesInStudy (studyObj, iterateToLeaf, updateDelegator);
            return IsMixedSeries (sopClasses);
        }

        /// <summary>
        /// Updates the STUDY with the SOP class list, computed at IMAGE level if absent.
        /// </summary>
        public static String [] UpdateSopClassesInStudy(IHierarchicalDataObject studyObj)
        {
            return UpdateSopClassesInStudy(studyObj, true, true);
        }

        /// <summary>
        /// Computes if the SOP classes confirm mixed series.
        /// </summary>
        /// <param name="sopClasses">the list of unique sop classes</param>
        /// <returns></returns> 
        public static bool IsMixedSeries(String [] sopClasses)
        {
            // Fewer than two distinct classes can never be mixed.
            if (sopClasses == null || sopClasses.Length < 2)
            {
                return false;
            }

            bool retVal = false;

            // just substantiate that there are non conflicting classes.
            for (int i = 0; i < sopClasses.Length && !retVal; i++)
            {
                // Mixed means at least two classes, of which at least one is non-modality. The
                // other classes are not inspected.
                if (DICOMSOPConstants.IsNonModalitySopClass(sopClasses[i]))
                {
                    retVal = true;
                }

            }
            return retVal;
        }

        public static ISet GetSOPClassForSeries (String seriesType)
        {
            if (seriesToSopClasses == null)
            {                
                // Lazy creation with no lock. Concurrent first calls may each create a dictionary,
                // and one will overwrite the other.
                seriesToSopClasses = new Dictionary<String, StringHashSet> (StringComparer.InvariantCultureIgnoreCase);
            }
            
            StringHashSet sopClassSet = null;
            // A null or empty series type is never looked up in the cache. It is passed on to the
            // dictionary definition lookup.
            if (!String.IsNullOrEmpty(seriesType))
            {
                seriesToSopClasses.TryGetValue(seriesType, out sopClassSet);
            }

            if (sopClassSet == null)
            {
                sopClassSet = new StringHashSet ();
                IDataDictionary dic = DAIDictionaryUtil.PIIMDictionary;
                // Types the dictionary does not know get a new empty set every call and are never
                // cached.
                IDataObjectTypeDefinition seriesDataObjTypeDef = dic.GetObjectTypeDefinition(seriesType);
                if (seriesDataObjTypeDef != null)
                {                        
                    // Compute and cache the SOP classes for the given series type.
                    IList children = seriesDataObjTypeDef.Children;
                    int childCount = children != null ? children.Count : 0;
                    for (int i = 0; i < childCount; i++)
                    {
                        IDataObjectTypeDefinition child = (IDataObjectTypeDefinition)children[i];
                        // The dictionary is cast to ISopTypeMapping without a check. A dictionary
                        // that lacks the interface throws InvalidCastException.
                        String[] sopClassUIDArray = ((ISopTypeMapping)dic).DataObjectTypeToSopClassUID(child.Name);
                        if (sopClassUIDArray != null)
                        {
                            sopClassSet.AddAll(sopClassUIDArray);
                        }
                    }
                    // The set returned is the cached instance itself, so a caller that modifies it
                    // changes later results.
                    seriesToSopClasses [seriesType] = sopClassSet;
                }
            }

            return sopClassSet;
        }

        #region Private helper methods  - begin

        /// <summary>
        /// get the sop classes at the IMAGE level
        /// </summary>
        private static String [] GetSOPClassesInStudy (IHierarchicalDataObject studyObj, bool updateDelegator)
        {
            // ArrayList.Contains keeps the first-seen order and removes duplicates, but it is
            // linear, so the total cost grows with the square of the number of distinct classes.
            IList sopClasses = new ArrayList ();            
            IList seriesList = studyObj.Children;
            for (int j = 0; j < seriesList.Count; j++)
            {
                IHierarchicalDataObject series =
                        (IHierarchicalDataObject) seriesList [j] ;
                
                IList imageList = series.Children;
                for (int k = 0; k < imageList.Count; k++)
                {
                    IHierarchicalDataObject image =
                            (IHierarchicalDataObject) imageList [k]; 

                    String sopClassUid = DAIUtil.
                                           GetStringValue (image,
                                                           0x00080016u);

                    // Images without a SOP class UID are ignored rather than recorded as null.
                    if (sopClassUid != null &&
                        !sopClasses.Contains (sopClassUid))
                    {
                        sopClasses.Add (sopClassUid);
                    }
                }
            }
            String [] sopClassCopy = new String [sopClasses.Count];
            for (int i = 0; i < sopClasses.Count; i++)
            {
                sopClassCopy [i] = (String) sopClasses [i];
            }

            // Writing the list back makes the next call with the attribute present skip the image
            // walk. An empty study writes an empty array.
            if (updateDelegator)
                //
                // Updates the delegator with updated dicom sop classes, just for the further use.
                DAIUtil.SetStringArrayValue (studyObj,
                                             0x00080062u, 
                                             sopClassCopy);
            
            return sopClassCopy;
        }

        /// <summary>
        /// Returns the SOP classes in study if the attribute is present, else
        /// if iterateToLeaf is specified computes the list at IMAGE level.
        /// </summary>
        private static String [] 
        UpdateSopClassesInStudy (IHierarchicalDataObject studyObj, bool iterateToLeaf, bool updateDelegator )
        {
            String [] sopClasses = null;

            // An existing attribute is trusted as it is, even if the images have changed since.
            // updateDelegator only matters when the attribute is absent.
            if (studyObj.HasAttribute (0x00080062u))
            {
                sopClasses = DAIUtil.GetStringArrayValue (studyObj, 0x00080062u);
            }
            else if (iterateToLeaf)
            {
                sopClasses = GetSOPClassesInStudy (studyObj, updateDelegator);
            }

            return sopClasses;
        }

        #endregion

        #endregion Methods for mixed series determination and update - end
    }
}
