/*
 * Static helpers for a hierarchical DICOM data object model. They compare objects on their key
 * attributes, map native type strings to object type names, pick a series type from the SOP
 * classes of its children, group and collect objects by level, and build patient objects above
 * study results. They also match a patient against database patients, rewriting its ID when
 * nothing matches, and build storage commitment responses. Key comparison runs from the key tags
 * through GetKeyAttributes into HasEqualAttributeValues, and patient matching runs from
 * CompareAndRepairPatientObject through FindMatchingPatient. Patient names are always compared
 * through CompareUtil.ComparePatientName, and shared state is limited to the lazily built level
 * list and the SessionStore singleton.
 */
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class PIIMUtils
    {
        /// <summary>
        /// Level names in depth order, built on the first CompareLevels call; a name's position is
        /// its depth, from Patient at 0 to WorkflowStep at 6.
        /// </summary>
        private static IList objTypeForLevel;
        /// <summary>
        /// Takes the key tags from the object's own type and returns an array parallel to keyTags:
        /// entry i holds what GetAttributeValue returned for keyTags[i], so callers pair the two
        /// arrays by index. Throws NotPresentException when the type has no key tags.
        /// </summary>
        public static IDataAttributeValue[] GetKeyAttributes(IDataObject dataObject, IDataDictionary dataDictionary, out uint[] keyTags)
        {
            keyTags = DAIDictionaryUtil.GetKeyTags(dataObject);
            if (keyTags == null)
            {
                // A null tag array means the type has no key definition; EqualKeyAttributes lets
                // this exception reach its caller.
                throw new NotPresentException("getKeyTags: data object of type '" + dataObject.Type + "'not supported.");
            }
            IDataAttributeValue[] attributeValues = new IDataAttributeValue[keyTags.Length];
            for (uint i = 0; i < keyTags.Length; i++)
            {
                attributeValues[i] = dataObject.GetAttributeValue(keyTags[i]);
            }
            return attributeValues;
        }
        /// <summary>
        /// Like the overload above, but the key tags come from assumeType in the given dictionary,
        /// so an object can be keyed as a type other than its own. This overload has no null check
        /// on the returned tags.
        /// </summary>
        public static IDataAttributeValue[] GetKeyAttributes(IDataObject dataObject, string assumeType, IDataDictionary dataDictionary, out uint[] keyTags)
        {
            keyTags = DAIDictionaryUtil.GetKeyTags(dataDictionary, assumeType);
            IDataAttributeValue[] attributeValues = new IDataAttributeValue[keyTags.Length];
            for (uint i = 0; i < keyTags.Length; i++)
            {
                attributeValues[i] = dataObject.GetAttributeValue(keyTags[i]);
            }
            return attributeValues;
        }

        /// <summary>
        /// True only when both arrays have the same length and every given value equals the
        /// object's value at the tag with the same index. Two nulls count as equal and one null as
        /// unequal. Empty arrays give true, because the lengths match and the loop never runs. A
        /// length mismatch gives false without reading the object.
        /// </summary>
        public static bool HasEqualAttributeValues(IDataObject dataObject, IDataAttributeValue[] givenAttributes, uint[] identifyingTag)
        {
            bool isEqual = false;
            if (identifyingTag.Length == givenAttributes.Length)
            {
                isEqual = true;
                // The isEqual condition ends the loop at the first mismatch, so later tags are
                // never read.
                for (int i = givenAttributes.Length, x = 0; isEqual && x < i; x++)
                {
                    try
                    {
                        IDataAttributeValue givenValue = givenAttributes[x];
                        IDataAttributeValue value = dataObject.GetAttributeValue(identifyingTag[x]);
                        // Patient names go through the name-specific comparer; every other tag
                        // needs Compare to return exactly CompareResult.Equal.
                        if (identifyingTag[x] == PIMConstants.PATIENT_NAME)
                        {
                            isEqual = (value == null && givenValue == null) ||
                                      (value != null && givenValue != null && CompareUtil.ComparePatientName(givenValue, value));
                        }
                        else
                        {
                            isEqual = (value == null && givenValue == null) ||
                                      (value != null && givenValue != null && value.Compare(givenValue) == CompareResult.Equal);
                        }
                    }
                    catch (NotPresentException x1)
                    {
                        // A tag the object does not have counts as a mismatch, which also ends the
                        // loop; the warning is only built when the log level is on.
                        isEqual = false;
                        if (LogEvent.detailsDORLELIOLevel.isOn)
                        {
                            Log.LogWarning(LogEvent.detailsDORLELIOLevel, "No such tag " + identifyingTag[x] + " in " + dataObject.Type + ".", x1);
                        }
                    }
                }
            }
            return isEqual;
        }
        /// <summary>
        /// False when either type is null or the two types differ ignoring case. Otherwise the key
        /// values of object one are compared against object two, using object one's key tags.
        /// Object one's dictionary is passed only when it implements IGetDataDictionary, else null.
        /// A type without key tags throws NotPresentException from GetKeyAttributes.
        /// </summary>
        public static bool EqualKeyAttributes(IDataObject dataObjectOne, IDataObject dataObjectTwo)
        {
            string typeOne = dataObjectOne.Type;
            if (typeOne == null)
            {
                return false;
            }
            string typeTwo = dataObjectTwo.Type;
            if (typeTwo == null)
            {
                return false;
            }
            // The true argument makes the comparison case-insensitive, so "Study" and "STUDY"
            // pass.
            if (String.Compare(typeTwo, typeOne, true) != 0)
            {
                return false;
            }
            IDataDictionary dictionary = null;
            if (dataObjectOne is IGetDataDictionary)
            {
                dictionary = ((IGetDataDictionary)dataObjectOne).Dictionary;
            }
            uint[] identifyingTag;
            IDataAttributeValue[] givenAttributes = GetKeyAttributes(dataObjectOne, dictionary, out identifyingTag);
            return HasEqualAttributeValues(dataObjectTwo, givenAttributes, identifyingTag);
        }

        /// <summary>
        /// Compares two objects tag by tag and returns false at the first difference; an empty tag
        /// array gives true. A tag present in only one object is a difference. Patient names use
        /// the name comparer, and other tags need CompareResult.Equal.
        /// </summary>
        public static bool ObjectsAreEqualOnTags(IDataObject dataObjectOne, IDataObject dataObjectTwo, uint[] tags)
        {
            for (int i = tags.Length, x = 0; x < i; x++)
            {
                uint tag = tags[x];
                IDataAttributeValue valueOne = DAIUtil.GetAttributeValue(dataObjectOne, tag);
                IDataAttributeValue valueTwo = DAIUtil.GetAttributeValue(dataObjectTwo, tag);
                if (valueOne != null || valueTwo != null)
                {
                    if (valueOne == null || valueTwo == null)
                    {
                        return false;
                    }

                    if (tag == PIMConstants.PATIENT_NAME)
                    {
                        if (!CompareUtil.ComparePatientName(valueOne, valueTwo))
                        {
                            return false;
                        }
                    }
                    else if (valueOne.Compare(valueTwo) != CompareResult.Equal)
                    {
                        return false;
                    }
                }
                else if (tag == PIMConstants.PATIENT_NAME || tag == 0x100030)
                {
                    // Both values absent is accepted for any tag except the patient name and
                    // 0x100030. For those two, objects that both lack the value are treated as
                    // unequal rather than matching on nothing.
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Null-safe key comparison. Unlike EqualKeyAttributes, a type without key tags gives false
        /// instead of an exception, and the type check can be turned off.
        /// </summary>
        public static bool ObjectsAreEqualOnKeyAttributes(IDataObject dataObjectOne, IDataObject dataObjectTwo, bool typesMustBeEqual)
        {
            if (dataObjectOne == null || dataObjectTwo == null) return false;
            string type = dataObjectOne.Type;
            if (type == null)
            {
                return false;
            }

            if (typesMustBeEqual)
            {
                string typeTwo = dataObjectTwo.Type;
                if (typeTwo == null)
                {
                    return false;
                }

                if (String.Compare(typeTwo, type, true) != 0)
                {
                    return false;
                }
            }

            // Checked after the optional type test, so with typesMustBeEqual false, a Root first
            // object matches any non-null second object.
            if (dataObjectOne.IsKindOfType("Root")) return true;

            // Key tags come from object one only; object two is read at the same tags whatever its
            // type.
            uint[] tags = DAIDictionaryUtil.GetKeyTags(dataObjectOne);
            return tags != null && ObjectsAreEqualOnTags(dataObjectOne, dataObjectTwo, tags);
        }

        /// <summary>
        /// Upper-cases the type with the invariant culture, then looks up its SOP class UID. The
        /// generic "IMAGE" gives null because it names no single class, so "image" becomes "IMAGE"
        /// and returns null. A null input also gives null.
        /// </summary>
        public static string StorageSopClassForImageType(String imageType)
        {
            if (imageType == null) return null;
            imageType = imageType.ToUpper(CultureInfo.InvariantCulture);

            return imageType.Equals("IMAGE")
                ? null
                : DICOMSOPConstants.GetSOPClassUID(imageType);
        }

        /// <summary>
        /// Maps a native type string to an object type name by testing it in a fixed order. Most
        /// tests are case-sensitive suffix tests; EXAMINATION and FINDWORKLIST match the whole
        /// string ignoring case, and the RT, raw data, registration, encapsulated and spectroscopy
        /// types need an exact ordinal match. Image-like families defer to ConvertTypeFromSOPClass
        /// with a family default. Anything unmatched, and a null object or type, gives "FOREIGN".
        /// </summary>
        public static string ConvertType(IDataObject dataObject, IDataDictionary piimDictionary)
        {
            string nativeType = null;
            if (dataObject != null)
                nativeType = dataObject.Type;
            string piimType = "FOREIGN";
            if (nativeType == null)
            {
                // A null dataObject also ends here, because nativeType stays null.
                Log.LogWarning(LogEvent.detailsDORLELIOLevel, "null nativeType: " + dataObject);
                return piimType;
            }

            // EndsWith with no comparison argument is case-sensitive, so a lower-case "root"
            // suffix falls through to the later branches.
            if (nativeType.EndsWith("ROOT"))
            {
                piimType = "Root";
            }
            else if (nativeType.EndsWith("PATIENT"))
            {
                piimType = "Patient";
            }
            else if (nativeType.EndsWith("STUDY"))
            {
                piimType = "Study";
            }
            else if (nativeType.ToUpper(CultureInfo.InvariantCulture).Equals("EXAMINATION"))
            {
                // Matched on the whole upper-cased string, so a longer type that merely ends in
                // EXAMINATION is not caught here.
                piimType = "Examination";
            }
            else if (nativeType.EndsWith("SERIES"))
            {
                // Series types are resolved by subtype or modality rather than by SOP class.
                piimType = ConvertSeriesTypeToSubType(dataObject);
            }
            else if (nativeType.EndsWith("IMAGE"))
            {
                // "Image" is only the fallback; a SOP class or modality on the object can give a
                // more specific type.
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "Image");
            }
            else if (nativeType.EndsWith("PRESENTATION"))
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "PresentationState");
            }
            else if(nativeType.EndsWith("SR DOCUMENT"))
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "SRDocument");
            }
            else if (nativeType.EndsWith("KEY OBJECT DOC"))
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "KOSDocument");
            }

            else if (String.CompareOrdinal(nativeType, "RT STRUCTURE SET") == 0)
            {
                // These types must equal the literal exactly, ordinal and case-sensitive, rather
                // than match by suffix.
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "RTStructureSet");
            }
            else if (String.CompareOrdinal(nativeType, "RT DOSE") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "RTDose");
            }
            else if (String.CompareOrdinal(nativeType, "RT PLAN") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "RTPlan");
            }
            else if (String.CompareOrdinal(nativeType, "RAW DATA") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "RawData");
            }
            else if (String.CompareOrdinal(nativeType, "REGISTRATION") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "SpatialRegistration");
            }
            else if (String.CompareOrdinal(nativeType, "ENCAP DOC") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "EncapsulatedPDF");
            }
            else if (String.CompareOrdinal(nativeType, "SPECTROSCOPY") == 0)
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "ENHANCEDSPECTROSCOPY");
            }
            else if (nativeType.EndsWith("WAVEFORM"))
            {
                // Waveform and private types default to FOREIGN, but a mapped SOP class or a known
                // modality still gives a specific type.
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "FOREIGN");
            }
            else if (nativeType.EndsWith("PRIVATE"))
            {
                piimType = ConvertTypeFromSOPClass(dataObject, piimDictionary, "FOREIGN");
            }
            else if (String.Compare(nativeType, "FINDWORKLIST", true) == 0)
            {
                // Compared ignoring case over the whole string.
                piimType = "FindWorklist";
            }
            else
            {
                // An unmatched type keeps the initial "FOREIGN", and the debug message is only
                // built when the level is on.
                if (LogEvent.detailsDORLELIOLevel.isOn)
                    Log.LogDebug(LogEvent.detailsDORLELIOLevel, "unrecognized native Type: " + dataObject);
            }

            return piimType;
        }

        /// <summary>
        /// Uses the SOP class first: with a SOP class and a dictionary, the dictionary (which must
        /// implement ISopTypeMapping) maps it, and an unmapped class gives FOREIGN, not
        /// defaultType. Without either, the modality found in the hierarchy picks one of five fixed
        /// types. Otherwise defaultType is returned. For example, with no SOP class and modality
        /// "SR", the result is SRDocument even when the default is "Image".
        /// </summary>
        public static string ConvertTypeFromSOPClass(IDataObject dataObject, IDataDictionary piimDictionary, string defaultType)
        {
            string sopClassUID = DAIUtil.GetStringValue(dataObject, PIMConstants.SOP_CLASS);
            if (sopClassUID != null && piimDictionary != null)
            {
                string objectType = ((ISopTypeMapping)piimDictionary).SopClassUIDToDataObjectType(sopClassUID);
                // A SOP class the dictionary cannot map yields FOREIGN, so defaultType is only
                // reached when the SOP class or the dictionary is missing.
                return objectType ?? "FOREIGN";
            }

            // if modality is supplied in the object, use it to determine the type
            IString modality = (IString) DAIUtil.GetAttributeValueInHierarchy(dataObject, PIMConstants.SERIES_MODALITY);
            // The modality values are compared exactly and case-sensitively; any other value falls
            // through to defaultType.
            if (modality != null)
            {
                string value = modality.Value;
                if (value.Equals("PR"))
                {
                    return "PresentationState";
                }
                if (value.Equals("SR"))
                {
                    return "SRDocument";
                }
                if (value.Equals("KO"))
                {
                    return "KOSDocument";
                }
                if (value.Equals("HD"))
                {
                    return "Hemodynamic";
                }
                if (value.Equals("ECG"))
                {
                    return "ECG";
                }
            }
            return defaultType;
        }

        /// <summary>
        /// True only when sopClass exactly equals one of the twelve listed SOP class UID strings.
        /// sopClass must not be null, since Equals is called on it.
        /// </summary>
        public static bool NeedSeriesMerge(String sopClass)
        {
            bool needMerge = false;
            if (sopClass.Equals("1.2.840.10008.5.1.4.1.1.12.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.12.2") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.6.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.3.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.1.1.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.1.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.2") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.20") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.128") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.1.2.1") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.1.2") ||
                sopClass.Equals("1.2.840.10008.5.1.4.1.1.1")
               )
                needMerge = true;

            return needMerge;
        }

        /// <summary>
        /// Looks up the series in the repository whose value at tag 0x20000E equals the object's
        /// own value. Returns the modality and the type of the first matching series, or null when
        /// nothing matches.
        /// </summary>
        public static string[] HandleOutException(IDataObject dataObject, IDataSinkConnection sinkConnection)
        {
            IDataRepositoryConnection imageManagerConnection;
            // A sink that is not itself a repository connection must implement IPushExtension, or
            // the cast throws.
            if (sinkConnection is IDataRepositoryConnection)
                imageManagerConnection = (IDataRepositoryConnection)sinkConnection;
            else
                imageManagerConnection = ((IPushExtension)sinkConnection).RepositoryConnection;

            // The same tag is read here and used as the query key below, so the query finds series
            // sharing this value.
            IDataAttributeValue seriesInstanceValue = DAIUtil.GetAttributeValue(dataObject, 0x20000E);
            IDataQueryExpressionFactory expressionFactory;
            IDataQueryEvaluate queryEvaluate;
            // The connection's own query machinery is used when it offers both the expression
            // factory and evaluation; otherwise a QueryController wraps the connection.
            if (imageManagerConnection is IGetDataQueryExpressionFactory && imageManagerConnection is IDataQueryEvaluate)
            {
                expressionFactory = ((IGetDataQueryExpressionFactory)imageManagerConnection).DataQueryExpressionFactory;
                queryEvaluate = (IDataQueryEvaluate)imageManagerConnection;
            }
            else
            {
                // Init must run before the factory is read, because the controller works over the
                // connection it was given.
                QueryController queryController = new QueryController();
                queryController.Init(imageManagerConnection);
                expressionFactory = ((IGetDataQueryExpressionFactory)queryController).DataQueryExpressionFactory;
                queryEvaluate = queryController;
            }
            IDataQueryExpression isEqualExpression = expressionFactory.Equals(0x20000E, seriesInstanceValue);

            IDataQuery queryDataObject = null;
            // The query object comes from the connection when it can create one, else from the
            // broker's default IDataQuery.
            if (imageManagerConnection is IDataQueryItemsFactory)
                queryDataObject = ((IDataQueryItemsFactory)imageManagerConnection).CreateDataQuery();
            else
                queryDataObject = (IDataQuery)Broker.CreateInstance("IDataQuery", "DEFAULT");

            queryDataObject.Expression = isEqualExpression;
            // Restricts the evaluation to series-level objects.
            queryDataObject.ObjectType = "Series";

            IList queryResult = queryEvaluate.Evaluate(queryDataObject);

            string[] result = null;
            // Only the first result is used: index 0 holds its modality and index 1 its type.
            // Further matches are ignored.
            if (queryResult != null && queryResult.Count > 0)
            {
                result = new string[2];
                result[0] = DAIUtil.GetStringValue((IDataObject)queryResult[0], PIMConstants.SERIES_MODALITY);
                result[1] = ((IDataObject)queryResult[0]).Type;
            }

            return result;
        }

        /// <summary>
        /// Returns the first item of the sequence attribute at tag. Gives null when the attribute
        /// is absent or has no elements. The attribute must implement IDataAttributeReadAccess.
        /// </summary>
        public static IDataObject GetDataObject(IDataObject dicomObject, uint tag)
        {
            IDataObject item = null;
            IDataAttribute attrValue = null;

            // HasAttribute is tested first, so GetAttribute is only called for a tag the object
            // has.
            if (dicomObject.HasAttribute(tag))
            {
                attrValue = dicomObject.GetAttribute(tag);
            }

            if (attrValue != null)
            {
                int buffCount = attrValue.NrOfElements;

                if (buffCount > 0)
                {
                    // Only element 0 of the DataObject array is returned; other items in the
                    // sequence are not read.
                    IDataAttributeReadAccess propAccess = (IDataAttributeReadAccess)attrValue;
                    IDataObject[] dataObjectBuffer = new IDataObject[buffCount];

                    dataObjectBuffer = propAccess.DataObject;
                    item = dataObjectBuffer[0];
                }
            }
            return item;
        }

        /// <summary>
        /// An object with both a SOP class and a SOP instance attribute counts as a leaf;
        /// CompareLevels treats such objects as images. Null gives false.
        /// </summary>
        public static bool IsLeaf(IDataObject dataObject)
        {
            return dataObject != null && dataObject.HasAttribute(PIMConstants.SOP_CLASS) &&
                   dataObject.HasAttribute(PIMConstants.SOP_INSTANCE); 
        }

        //records SOP instances that are skipped for push in the session cache
        public static void CacheSkippedSOPs(IDataObject contextData, IDataObject dataObjectIn)
        {
            // The session id is read from tag 0x4001650A of the context. Each call appends one
            // DICOMResponse for the object's SOP instance to the list kept under key 1 of that
            // session's table. The same SOP instance cached twice appears twice.
            object skippedSOPList = null;
            string sessionId = DAIUtil.GetStringValue(contextData, 0x4001650A);
            string sopInstanceUID = DAIUtil.GetStringValue(dataObjectIn, PIMConstants.SOP_INSTANCE);
            
            // The table is created on first use, so the indexer below returns a table for this
            // session.
            if (SessionStore.Instance[sessionId] == null)
                SessionStore.Instance.CreateSessionTable(sessionId); 

            // The value under key 1 must be an ArrayList or absent; anything else fails the cast.
            SessionStore.Instance[sessionId].TryGetValue(1, out skippedSOPList);
            ArrayList skippedSOPs = (ArrayList)skippedSOPList;
            if (skippedSOPs == null)
            {
                skippedSOPs = new ArrayList();
                // The new list is stored back so the next call for this session appends to the
                // same list.
                SessionStore.Instance[sessionId][1] = skippedSOPs;
            }
            DICOMResponse response = new DICOMResponse();
            response.SOPInstanceUID = sopInstanceUID;
            // Every entry cached here carries status -1.
            response.ResponseStatus = -1;
            skippedSOPs.Add(response);
        }
        
        /// <summary>
        /// The series subtype comes from the first object in the hierarchy that holds the modality
        /// tag. An explicit value at tag 0x2001106E wins; otherwise the modality is mapped with
        /// GetPiimSeries. "GeneralSeries" is returned when no object has the modality tag, or when
        /// neither the tag nor a non-empty modality is present.
        /// </summary>
        private static string ConvertSeriesTypeToSubType(IDataObject dataObject)
        {
            String seriesSubType = "GeneralSeries"; // default subtype

            // check for series sub-type in this data object

            dataObject = DAIUtil.FindTagInHierarchy(dataObject, PIMConstants.SERIES_MODALITY);
            // The parameter now holds the object found in the hierarchy, not the one passed in.
            if (dataObject != null)
            {
                if (dataObject.HasAttribute(0x2001106E))
                {
                    seriesSubType = DAIUtil.GetStringValue(dataObject, 0x2001106E);
                }
                else
                {
                    // no series subtype explicitly set
                    // use modality to determine series type
                    string modality = DAIUtil.GetStringValue(dataObject, PIMConstants.SERIES_MODALITY);
                    // An empty modality keeps the default subtype.
                    if (!String.IsNullOrEmpty(modality))
                    {
                        seriesSubType = DICOMSOPConstants.GetPiimSeries(modality);
                    }
                }
            }

            return seriesSubType;
        }

        /// <summary>
        /// Maps a SOP class to its object type and returns the name of that type's parent
        /// definition as the series type. A null dictionary selects the PIIM dictionary. When a
        /// non-PIIM dictionary has no definition, the PIIM dictionary is tried once more. Null
        /// means neither dictionary defines the type.
        /// </summary>
        public static string GetSeriesObjectType(IDataDictionary dictionary, string sopClass)
        {
            IDataDictionary dataDictionary = null;
            string seriesType = null;
            bool isPIIMDictionary = false;

            if (dictionary == null)
            {
                // The default dictionary is flagged as PIIM so the fallback below is not run
                // against the same dictionary.
                dataDictionary = DAIDictionaryUtil.PIIMDictionary;
                isPIIMDictionary =true;
            }
            else
            {
                dataDictionary = dictionary;
                string dictionaryIdModality = dataDictionary.DataDictionaryIdModality;
                // A dictionary counts as PIIM only when its modality id equals the fixed literal
                // exactly, case-sensitive.
                isPIIMDictionary = (String.Compare(dictionaryIdModality, "PMSMIPPIIMDictionary", false, CultureInfo.InvariantCulture) == 0) ? true : false;
            }

            // The dictionary must implement ISopTypeMapping, or this cast throws.
            string objectType = ((ISopTypeMapping)dataDictionary).SopClassUIDToDataObjectType(sopClass);
            IDataObjectTypeDefinition definition = dataDictionary.GetObjectTypeDefinition(objectType);
            if (definition != null)
            {
                IDataObjectTypeDefinition parentDefinition = definition.Parent;
                seriesType = parentDefinition.Name;
            }
            else
            {
                // Only a non-PIIM dictionary gets the second lookup; a PIIM dictionary that fails
                // leaves the result null.
                if (!isPIIMDictionary)
                {
                    dataDictionary = DAIDictionaryUtil.PIIMDictionary;
                    objectType = ((ISopTypeMapping)dataDictionary).SopClassUIDToDataObjectType(sopClass);
                    definition = dataDictionary.GetObjectTypeDefinition(objectType);
                    if (definition != null)
                    {
                        IDataObjectTypeDefinition parentDefinition = definition.Parent;
                        seriesType = parentDefinition.Name;
                    }
                }
            }
            return seriesType;
        }
        /// <summary>
        /// Picks a series object type from the SOP classes of a series' children. It counts the
        /// classes and prefers modality classes over others, then the higher count. When two
        /// classes of the same kind tie, the counts are summed per series type and the single top
        /// series type is used. Returns null on a failed guard or an unresolved tie. Example:
        /// children X,Y,X,Y of two modality classes tie at 2 each; if both map to series S, S
        /// totals 4 and wins; if they map to S1 and S2 with 2 each, the result is null.
        /// </summary>
        public static string TryGetSeriesObjectTypeUsingChildrenSOPClass(IDataObject nativeDelegator, IDataDictionary dictionary, int maxChildrenToConsider)
         {
            string objectType = null;
            // Only media hierarchical series objects with a dictionary are examined.
            if (!(nativeDelegator is IDICOMMediaHierarchicalDataObject) || !(nativeDelegator.IsKindOfType("Series")) || dictionary == null)
                return null;           

            IList children = ((IHierarchicalDataObject)nativeDelegator).Children;
            if (children == null)
                return null;

            Dictionary<string, int> sopVsCount = null;
            string frequentSop = null;
            int frequentSopCount = 0;
            int childCount = children.Count;
            // A limit of zero or below means all children are examined.
            if (childCount > maxChildrenToConsider && maxChildrenToConsider > 0)
                childCount = maxChildrenToConsider;
            for (int i = 0; i < childCount; i++)
            {
                IDataObject child = (IDataObject)children[i];
                string sopClass = DAIUtil.GetStringValue(child, PIMConstants.SOP_CLASS);
                if (sopClass != null)
                {
                    // Counts runs of the same class: frequentSop holds the current run, and each
                    // time the class changes, the finished run's count is added to sopVsCount.
                    // With children A,A,B, the map holds A:2 after the loop while frequentSop is B
                    // with a count of 1.
                    if (sopClass == frequentSop)
                        frequentSopCount++;
                    else
                    {
                        // Children without a SOP class are skipped and do not break a run.
                        if (frequentSop != null)
                        {
                            if (sopVsCount == null)
                                sopVsCount = new Dictionary<string, int>(10);
                            sopVsCount.TryGetValue(frequentSop, out int count);
                            count += frequentSopCount;
                            sopVsCount[frequentSop] = count;
                        }
                        frequentSop = sopClass;
                        frequentSopCount = 1;
                    }
                }
            }
            // The last run is added to the totals only when at least two classes are already
            // recorded. Otherwise frequentSop keeps just its last run's count, and the loop below
            // weighs that against the recorded totals. If every child has one class, the map stays
            // null and that class is used directly.
            if (frequentSopCount > 0 && sopVsCount != null && sopVsCount.Count > 1)
            {
                sopVsCount.TryGetValue(frequentSop, out int count);
                count += frequentSopCount;
                sopVsCount[frequentSop] = count;
                frequentSopCount = count;
            }           

            // modalitySopSelected marks an unresolved tie between different classes of the same
            // kind, not a chosen modality class.
            bool modalitySopSelected = false;
            bool modalitySop = false;

            if (sopVsCount != null)
            {
                // Whether the current leader is a modality class decides which entries may compete
                // with it.
                modalitySop = DICOMSOPConstants.IsModalitySopClass(frequentSop);
                foreach (KeyValuePair<string, int> kvp in sopVsCount)
                {
                    string key = kvp.Key;
                    int value = kvp.Value;
                    bool isModalitySop = DICOMSOPConstants.IsModalitySopClass(key);
                    // Within the same kind, a higher count takes the lead and clears the tie flag,
                    // and an equal count from another class sets the flag. A later, larger count
                    // clears an earlier tie.
                    if (modalitySop == isModalitySop)
                    {
                        if (frequentSopCount < value)
                        {
                            frequentSop = key;
                            frequentSopCount = value;
                            modalitySopSelected = false;
                        }
                        else if (frequentSopCount == value && frequentSop != key)
                        {
                            modalitySopSelected = true;
                        }
                    }
                    else if (!modalitySop)
                    {
                        // A non-modality leader is always replaced by the first modality class
                        // met, whatever the counts.
                        if (isModalitySop)
                        {
                            frequentSop = key;
                            frequentSopCount = value;
                            modalitySop = isModalitySop;
                            modalitySopSelected = false;
                        }
                    }
                }
            }

            // With no tie, the leader's class is mapped to its series type, which may be null.
            if (frequentSop != null && !modalitySopSelected)
            {
                objectType = PIIMUtils.GetSeriesObjectType(dictionary, frequentSop);
            }
            else if (modalitySopSelected)
            {
                // On a tie, every class of the leader's kind contributes its count to its series
                // type, not only the tied classes. Classes whose series type is unknown are
                // dropped.
                Dictionary<string, int> seriesTypeCounts = new Dictionary<string, int>(10);
                foreach(KeyValuePair<string, int> kvp in sopVsCount)
                {
                    string key = kvp.Key;
                    int value = kvp.Value;
                    bool isModalitySop = DICOMSOPConstants.IsModalitySopClass(key);
                    if (modalitySop == isModalitySop)
                    {
                        string seriesType = PIIMUtils.GetSeriesObjectType(dictionary, key);
                        if (seriesType != null)
                        {
                            seriesTypeCounts.TryGetValue(seriesType, out int seriesTypeCount);
                            seriesTypeCount += value;
                            seriesTypeCounts[seriesType] = seriesTypeCount;
                        }
                    }
                }
                // A series type is used only when it alone has the highest total. An equal total
                // sets the flag again, and objectType then stays null.
                if(seriesTypeCounts.Count>0)
                {
                    modalitySopSelected = false;
                    frequentSopCount = 0;
                    string seriesType = null;;
                    foreach (KeyValuePair<string, int> kvp in seriesTypeCounts)
                    {
                        string key = kvp.Key;
                        int value = kvp.Value;
                        if (frequentSopCount < value)
                        {
                            seriesType = key;
                            frequentSopCount = value;
                            modalitySopSelected = false;
                        }
                        else if (frequentSopCount == value)
                        {
                            modalitySopSelected = true;
                        }
                    }
                    if(!modalitySopSelected)
                    {
                        objectType = seriesType;   
                    }
                }               
            }
            return objectType;
         }
         /// <summary>
         /// Groups listOfObjects into uniqueObjects: each object joins the first group whose first
         /// member IsEqualObjects judges equal, or else starts a new group. The return value is the
         /// number of groups. The caller's array must have room for as many groups as there are
         /// objects. For example, a,b,a2 with a2 equal to a gives [a,a2],[b] and returns 2.
         /// </summary>
         public static int GetUniqueListOfObjects(
            IList listOfObjects,
            IList[] uniqueObjects,
            IDataDictionary dataDictionary,
            string objectType)
        {
            // An empty list returns 0 and leaves the array untouched.
            if (listOfObjects.Count == 0)
                return (0);

            int numberOfUniqueObjects = 0;
            // The first object always starts group 0, so the loop begins at index 1.
            uniqueObjects[numberOfUniqueObjects] = new ArrayList();
            uniqueObjects[numberOfUniqueObjects].Add(listOfObjects[0]);
            numberOfUniqueObjects++;
            for (int i = 1; i < listOfObjects.Count; i++)
            {
                int x = 0;
                // Each object is compared only against the first member of each group, in order of
                // group creation.
                for (; x < numberOfUniqueObjects; x++)
                {
                    bool isEqual = PIIMUtils.IsEqualObjects(
                        (IDataObject)uniqueObjects[x][0],
                        (IDataObject)listOfObjects[i],
                        dataDictionary,
                        objectType);
                    if (isEqual)
                        break;
                }
                // x below the group count means the inner loop broke on a match.
                if (x < numberOfUniqueObjects)
                {
                    uniqueObjects[x].Add(listOfObjects[i]);
                }
                else
                {
                    uniqueObjects[x] = new ArrayList();
                    uniqueObjects[x].Add(listOfObjects[i]);
                    numberOfUniqueObjects++;
                }
            }
            return numberOfUniqueObjects;
        }
        /// <summary>
        /// Compares two objects only on the tags of object one that the definition of objectType
        /// defines, using CompareUtil.CompareObjectsOnTags. Any NotPresentException is rethrown as
        /// FailException. An object one with no attributes gives true.
        /// </summary>
        public static bool IsEqualObjects(
            IDataObject dataObject1,
            IDataObject dataObject2,
            IDataDictionary dataDictionary,
            string objectType)
        {
            try
            {
                // The attribute count of object one sizes the arrays; object two's extra tags are
                // never considered.
                int idx = dataObject1.NumberOfAttributes;
                uint[] tags = new uint[idx];
                tags = dataObject1.AttributeTags;
                uint[] definedTags = new uint[idx];
                int definedTagCount = 0;
                IDataObjectTypeDefinition dot = null;
                try
                {
                    // The type definition is looked up once before the loop, and a missing
                    // definition becomes a FailException.
                    dot = dataDictionary.GetObjectTypeDefinition(objectType);
                }
                catch (NotPresentException x)
                {
                    throw new FailException(x.Message,x);
                }
                // Only tags of object one that the definition knows are kept, packed from the
                // front of definedTags.
                for (int x = 0; x < idx; x++)
                {
                    {
                        if (dot.HasAttributeDefinition(tags[x]))
                        {
                            definedTags[definedTagCount++] = tags[x];
                        }
                    }
                }
                if (definedTags !=null && definedTags.Length>0)
                    return CompareResult.Equal == CompareUtil.CompareObjectsOnTags(dataObject1, dataObject2, definedTags);
            }

            catch (NotPresentException x)
            {
                throw new FailException(x.Message,x);
            }
            return true;
        }
        /// <summary>
        /// Adds to the set every object of the given level reachable from dataObject. An object of
        /// that level is added once. An object deeper than the level climbs to its parent. Any
        /// other object descends into each child. Starting at an image with level "Study", the
        /// climb goes image to series to study, and the study is added.
        /// </summary>
        public static void CollectObjectsInHierarchy(
    IDataObject dataObject, string level, Set collection)
        {
            // The Contains check keeps an object reached along several paths from being added
            // twice.
            if (dataObject.IsKindOfType(level))
            {
                if (!collection.Contains(dataObject))
                    collection.Add(dataObject);
            }
            else
            {
                // The decision uses the depth order in CompareLevels, so both level names must
                // appear in that list for the climb to happen.
                bool compareLevels = CompareLevels(dataObject, level);
                if (compareLevels)
                {
                    //bubble up here to make sure the set of parent objects is collected if applicable
                    CollectObjectsInHierarchy(((IHierarchicalDataObject)dataObject).Parent,
                                              level, collection);
                }
                else
                {
                    // Descending visits every child, so a large subtree is walked in full until
                    // objects of the level are met.
                    IList children = ((IHierarchicalDataObject)dataObject).Children;
                    for (int x = 0; x < children.Count; x++)
                    {
                        //gearshift down
                        CollectObjectsInHierarchy((IDataObject)children[x], level, collection);
                    }
                }
            }
        }
        /// <summary>
        /// True when the object's level comes after the given level in the depth list, meaning it
        /// sits deeper. Series kinds count as "Series", and image kinds or leaves as "Image"; other
        /// objects use their Type string as is. Example: an image against "Study" gives 4 &gt; 1,
        /// so true. A name not in the list has index -1.
        /// </summary>
        public static bool CompareLevels(IDataObject dataObject, String level)
        {
            // The list is built on the first call and reused by later calls.
            if (objTypeForLevel == null)
            {
                objTypeForLevel = new ArrayList();
                objTypeForLevel.Add("Patient");
                objTypeForLevel.Add("Study");
                objTypeForLevel.Add("Examination");
                objTypeForLevel.Add("Series");
                objTypeForLevel.Add("Image");
                objTypeForLevel.Add("Frame");
                objTypeForLevel.Add("WorkflowStep");
            }
            String dataObjectType;
            // Kind checks come before the raw Type, so a subtype of Series or Image ranks at its
            // family's level.
            if (dataObject.IsKindOfType("Series"))
            {
                dataObjectType = "Series";
            }
            else if (dataObject.IsKindOfType("Image") || IsLeaf(dataObject))
            {
                dataObjectType = "Image";
            }
            else
            {
                dataObjectType = dataObject.Type;
            }

            // A type missing from the list gives -1, which is never greater, so such objects are
            // descended rather than climbed.
            if (objTypeForLevel.IndexOf(dataObjectType) > objTypeForLevel.IndexOf(level))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Puts a Patient object above each study in the results. The study for each item is found
        /// in its hierarchy and keyed by patient ID, falling back to patient name and then
        /// "&lt;NoID&gt;". Studies sharing a key get one new patient decorator, which wraps the
        /// first such study's delegator, is parented to the repository root when that root is an
        /// IRootDataObject, and becomes each study's parent. When objectType is "Patient" (ignoring
        /// case), the distinct parents of the result items are returned instead of the items.
        /// </summary>
        public static IList ComposePatientsAboveStudyRootModel(IList studyRootCollection, IDataRepositoryConnection dorlelioConnection, IDataDictionary dorlelioDictionary, IDataRepositoryConnection nativeConnection, bool modeFullAccess, IDataAccess fullAccessProvider, string objectType)
        {            
            Hashtable uniquePatients = new Hashtable();
            IList results = studyRootCollection;
            int limit = results.Count;
            for (int index = 0; index < limit; index++)
            {
                IDataObject item = (IDataObject)results[index];
                // The found object must be a PMSDICOMPersistentDataObjectDecorator, and items
                // without a study-level object are skipped.
                PMSDICOMPersistentDataObjectDecorator study = (PMSDICOMPersistentDataObjectDecorator)DAIUtil.FindTagInHierarchy(item, PIMConstants.STUDY_INSTANCE_UID);
                if (study != null)
                {
                    // ShowAllTags is switched on only around the reads of patient ID and name,
                    // then restored at the line that sets it back.
                    bool showAllTags = study.ShowAllTags;
                    study.ShowAllTags = true;

                    string patientID = null;
             
                    IDataAttributeValue value = study.GetAttributeValue(PIMConstants.PATIENT_ID);
                    if (value != null)
                    {
                        patientID = ((IString)value).Value;
                    }
                    else
                    {
                        if (LogEvent.detailsDORLELIOLevel.isOn)
                            Log.LogInfo(LogEvent.detailsDORLELIOLevel, "empty PatientID in " + study);

                        // When the ID is missing, the name becomes the grouping key, so ID-less
                        // studies with the same name share one patient.
                        value = study.GetAttributeValue(PIMConstants.PATIENT_NAME);
                        if (value != null)
                        {
                            patientID = ((IString)value).Value;
                        }                        
                        else
                        {
                            if (LogEvent.detailsDORLELIOLevel.isOn)
                                Log.LogInfo(LogEvent.detailsDORLELIOLevel, "empty PatientName in " + study);
                        }
                    }

                    // Studies with neither ID nor name all share the "<NoID>" patient.
                    if (patientID == null)
                        patientID = "<NoID>";

                    study.ShowAllTags = showAllTags;

                    // uniquePatients maps a key to its patient so later studies with the same key
                    // join that patient.
                    PMSDICOMPersistentDataObjectDecorator patient = (PMSDICOMPersistentDataObjectDecorator)uniquePatients[patientID];
                    if (patient == null)
                    {
                        // The first study for a key supplies the delegator and connection settings
                        // of its patient, which is typed "Patient" and hides extra tags.
                        patient = new PMSDICOMPersistentDataObjectDecorator(dorlelioDictionary, (IPersistentDataObject)study.Delegator);
                        patient.FullAccessProvider = fullAccessProvider;
                        patient.ModeFullAccess = modeFullAccess;
                        patient.SetNativeConnection(nativeConnection);
                        patient.Type = "Patient";
                        patient.ShowAllTags = false;
                        patient.AddChild(study);
                        try
                        {
                            IHierarchicalDataObject root = dorlelioConnection.Root; // getting root may throw NotPresentException if it returns null.
                            // The root becomes the parent only when it is an IRootDataObject;
                            // otherwise the patient is left without one.
                            if (root is IRootDataObject)
                                patient.Parent = root;
                        }
                        catch (NotPresentException x)
                        {
                            if (LogEvent.detailsDORLELIOLevel.isOn)
                                Log.LogInfo(LogEvent.detailsDORLELIOLevel, "Invalid Parent in " + patient, x);
                        }
                        // The study is linked both ways: it is added as a child of the patient and
                        // its Parent is set to that patient.
                        study.Parent = patient;
                        uniquePatients[patientID] = patient;
                    }
                    else
                    {
                        study.Parent = patient;
                        patient.AddChild(study);
                    }
                }
            }
            // In Patient mode, each result item's parent is taken, which is the patient built
            // above when the item is the study itself.
            if (string.Compare("Patient", objectType, true) == 0)
            {
                IOrderedCollection mycollection = Factory.CreateIOrderedCollection();
                int numberOfResults = results.Count;
                for (int iIndex = 0; iIndex < numberOfResults; iIndex++)
                {
                    // Each result item must be an IHierarchicalDataObject for this cast.
                    IHierarchicalDataObject patient = (IHierarchicalDataObject)results[iIndex];
                    try
                    {
                        patient = patient.Parent;
                    }
                    catch (NotPresentException x)
                    {
                        throw new FailException(x.Message + " when getting Patient as parent of Study.", x);
                    }
                    // IndexOf keeps each patient once, in the order its first study appears.
                    if (mycollection.IndexOf(patient) == -1)
                    {
                        mycollection.Add(patient);
                    }
                }
                results = mycollection;
            }
            return results;
        }

        /// <summary>
        /// Moves bulk data from fromTag to toTag in the object and in every nested object that
        /// holds fromTag, keeping the stored DICOM VR. The value must be IBulkData.
        /// </summary>
        public static void ReplaceBulkTag(IDataObject inDataObject, uint fromTag, uint toTag)
        {
            ArrayList objectsWithTag = new ArrayList(10);
            DAIUtil.FindTagInNestedDataObjects(inDataObject, fromTag, objectsWithTag);
            IEnumerator objectEnumerator = objectsWithTag.GetEnumerator();
            while (objectEnumerator.MoveNext())
            {
                IDataObject dataObject = (IDataObject)objectEnumerator.Current;
                IDataAttributeValue bulkData = DAIUtil.GetAttributeValue(dataObject, fromTag);
                // The value and the VR are read before RemoveTag, since both are gone once the tag
                // is removed.
                AttributeInfoUtil.GetStoredDicomVR(dataObject, fromTag, out int dicomVRValue);
                ((IDataObjectWriteAccess)dataObject).RemoveTag(fromTag);
                DAIUtil.SetBulkDataValue(dataObject, toTag, (IBulkData)bulkData, dicomVRValue);
            }
        }

        /// <summary>
        /// Builds a key by joining the string values of the patient's key tags and returns true
        /// when a matching patient is found. The search tries the cache first, then the database
        /// list requiring an equal ID, then the list ignoring the ID but requiring the file ID
        /// among the database patient's other IDs. Without a match, the old ID is appended to other
        /// patient IDs and replaced by the trimmed old ID, "!" and a new GUID, cut to 64
        /// characters. Example: " 123 " becomes "123!" plus 36 GUID characters, 40 in total; a
        /// 40-character old ID gives 77, cut to 64.
        /// </summary>
        public static bool CompareAndRepairPatientObject(IDataObject patient, IList patientListFromDB, Dictionary<string, IDataObject> patientKeysVsPatient, out IPersistentDataObject matchingPatientObject)
        {
            matchingPatientObject = null;
            // The key tags come from the patient's own type and are used for both the cache key
            // and the list search.
            uint[] keyTags = DAIDictionaryUtil.GetKeyTags(patient);
            StringBuilder strBuilder = new StringBuilder();
            int x;
            for (x = 0; x < keyTags.Length; x++)
                strBuilder.Append(DAIUtil.GetStringValue(patient, keyTags[x]));

            string keyTagsValue = strBuilder.ToString();

            bool isKeyTagsEmpty = false;
            isKeyTagsEmpty = String.IsNullOrEmpty(keyTagsValue);

            IDataObject patientFromCache = null;
            // An empty key skips the cache, so patients without key values never share an entry.
            if (!isKeyTagsEmpty && patientKeysVsPatient.TryGetValue(keyTagsValue, out patientFromCache))
            {
                matchingPatientObject = (IPersistentDataObject)patientFromCache;
            }
            else
            {
                // The strict pass runs first, so a patient matching on ID wins over one found only
                // through other IDs.
                matchingPatientObject = PIIMUtils.FindMatchingPatient(patient, patientListFromDB, true, keyTags);
                if (matchingPatientObject == null)
                    matchingPatientObject = PIIMUtils.FindMatchingPatient(patient, patientListFromDB, false, keyTags);
            }
            // new Patient object if we did not have a match
            if (matchingPatientObject == null)
            {
                // The old ID is recorded in other patient IDs before being overwritten, so a later
                // loose match can still find it.
                string oldPatientID = DAIUtil.GetStringValue(patient, PIMConstants.PATIENT_ID);
                if (oldPatientID != null)
                    AddPatientIDToOtherPatientIDs(patient);
                string newPatientID = (oldPatientID ?? string.Empty).Trim() + "!" + Guid.NewGuid().ToString();
 
                // The new ID is cut to 64 characters, which can shorten the GUID part when the old
                // ID is long.
                if (newPatientID.Length > 64)
                    newPatientID = newPatientID.Substring(0, 64);

                ((IDataObjectWriteAccess)patient).SetString(PIMConstants.PATIENT_ID, 15, 10, new string[] { newPatientID });
                // A later call with the same key values then returns this patient from the cache
                // instead of issuing another new ID.
                if (!string.IsNullOrEmpty(keyTagsValue))
                    patientKeysVsPatient[keyTagsValue] = patient;
            }
            if (matchingPatientObject != null)
                return true;
            return false;
        }
        /// <summary>
        /// Builds a StorageCommitResponse from an event report. It copies the transaction UID,
        /// writes the referenced SOP instance UIDs to tag 0x300114DD and writes the failed ones to
        /// tag 0x00080058. Each list is written only when it has at least one UID.
        /// </summary>
        public static IDataObject CreateSCResponse(IDataObject eventReportData)
        {
            IDataObject storageCommitResponse = DataItemsFactoryUtil.CreateDataObject(("StorageCommitResponse"), DAIDictionaryUtil.PIMDictionary, "DEFAULT");
            
            // Transaction uid
            string transactionUID = DAIUtil.GetStringValue(eventReportData, PIMConstants.TRANSACTION_UID);
            // The transaction UID is copied as read, even when the report has none.
            DAIUtil.SetStringValue(storageCommitResponse, PIMConstants.TRANSACTION_UID, transactionUID);

            // The referenced and failed sequences are handled the same way; only the source and
            // target tags differ.
            IDataObject[] referencedSOPSequence = DAIUtil.GetDataObjectArrayValue(eventReportData, PIMConstants.REF_SOP_SQ);
            string[] referencedSOPInstanceList = GetSopInstanceUIDList(referencedSOPSequence);
            if (referencedSOPInstanceList != null)
                DAIUtil.SetStringArrayValue(storageCommitResponse, 0x300114DD, referencedSOPInstanceList);

            IDataObject[] failedSOPSequence = DAIUtil.GetDataObjectArrayValue(eventReportData, PIMConstants.FAILED_SOP_SQ);
            string[] failedInstanceUIDList = GetSopInstanceUIDList(failedSOPSequence);
            if (failedInstanceUIDList != null)
                DAIUtil.SetStringArrayValue(storageCommitResponse, 0x00080058, failedInstanceUIDList);
            return storageCommitResponse;
        }

        /// <summary>
        /// Collects the referenced SOP instance UID of each sequence item, in order, skipping items
        /// that lack one. A null or empty input, or items with no UIDs at all, give null rather
        /// than an empty array.
        /// </summary>
        private static string[] GetSopInstanceUIDList(IDataObject[] responseList)
        {
            List<string> sopList = null;
            if (responseList != null && responseList.Length > 0)
            {
                sopList = new List<string>(responseList.Length);
                foreach (IDataObject response in responseList)
                {
                    string referencedSOPInstance = DAIUtil.GetStringValue(response, PIMConstants.REF_SOP_INSTANCE);
                    if (referencedSOPInstance != null)
                        sopList.Add(referencedSOPInstance);
                }
            }

            // An empty list becomes null, so callers skip writing the tag.
            if (sopList != null && sopList.Count > 0)
            {
                string[] sopListArray = new string[sopList.Count];
                sopList.CopyTo(sopListArray);
                return sopListArray;
            }
            return null;
        }

        /// <summary>
        /// Returns the first database patient whose key tag values match the given patient, or
        /// null. With patientIDMatchRequired false, the patient ID tag is skipped, and a candidate
        /// must also list the file's ID among its other patient IDs. Names use the name comparer;
        /// other tags are compared as trimmed strings, and two nulls are equal.
        /// </summary>
        private static IPersistentDataObject FindMatchingPatient(
        IDataObject patient, IList patientListFromDB,
        bool patientIDMatchRequired, uint[] keyTags)
        {
            IPersistentDataObject matchingPatientObject = null;
            // Candidates are tried in list order, so the earliest match in the list is returned.
            for (int x = 0; x < patientListFromDB.Count; x++)
            {
                bool isMatchingPatient = true;
                for (int y = 0; y < keyTags.Length; y++)
                {
                    IDataAttributeValue dbValue = DAIUtil.GetAttributeValue((IDataObject)patientListFromDB[x], keyTags[y]);
                    IDataAttributeValue fileValue = DAIUtil.GetAttributeValue(patient, keyTags[y]);
                    // In the loose pass only the patient ID tag is skipped; every other key tag
                    // still has to match.
                    if (patientIDMatchRequired || keyTags[y] != PIMConstants.PATIENT_ID)
                    {
                        if (keyTags[y] == PIMConstants.PATIENT_NAME)
                        {
                            // A null on one side and an empty string on the other is neither a
                            // match nor a mismatch; the tag is simply not counted.
                            if (CheckEmptyValues(dbValue, fileValue))
                                isMatchingPatient = isMatchingPatient && (CompareUtil.ComparePatientName(dbValue, fileValue));
                        }
                        else
                        {
                            // Non-name key values must be IString; " 12" and "12 " compare equal
                            // after trimming.
                            if (CheckEmptyValues(dbValue, fileValue))
                            {
                                bool isPatientAttributeEqual = false;
                                if (dbValue != null && fileValue != null)
                                {
                                    isPatientAttributeEqual = CompareUtil.Compare(((IString)dbValue).Value.Trim(), ((IString)fileValue).Value.Trim()) == CompareResult.Equal;
                                }
                                else if (dbValue == null && fileValue == null)
                                {
                                    isPatientAttributeEqual = true;
                                }
                                isMatchingPatient = isMatchingPatient ? isPatientAttributeEqual : false;
                            }
                        }
                        // The first mismatching tag ends the candidate's check.
                        if (isMatchingPatient == false)
                            break;
                    }
                }

                // In the loose pass a full key match is not enough; the other IDs must confirm it.
                if (isMatchingPatient == true)
                {
                    if (patientIDMatchRequired)
                    {
                        matchingPatientObject = (IPersistentDataObject)patientListFromDB[x];
                        break;
                    }
                    else if (MatchingOtherIDs(patient, (IDataObject)patientListFromDB[x]))
                    {
                        matchingPatientObject = (IPersistentDataObject)patientListFromDB[x];
                        break;
                    }
                }
            }
            return matchingPatientObject;
        }

        /// <summary>
        /// True when the file's patient ID equals any of the database patient's other patient IDs,
        /// ignoring case with the invariant culture. No other IDs gives false.
        /// </summary>
        private static bool MatchingOtherIDs(IDataObject patient, IDataObject patientFromDB)
        {
            bool isMatch = false;
            string fileId = DAIUtil.GetStringValue(patient, PIMConstants.PATIENT_ID);
            string[] dbIds = DAIUtil.GetStringArrayValue(patientFromDB, PIMConstants.OTHER_PATIENT_IDS);

            if (dbIds != null && dbIds.Length > 0)
            {
                for (int i = 0; i < dbIds.Length; i++)
                {
                    // Stops at the first equal entry.
                    if (String.Compare(fileId, dbIds[i], StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        isMatch = true;
                        break;
                    }
                }
            }
            return isMatch;
        }

        /// <summary>
        /// Appends the patient's current ID to the end of its other patient IDs, creating the list
        /// when absent. Duplicates are not checked. It must run before the ID is overwritten, as
        /// CompareAndRepairPatientObject does.
        /// </summary>
        private static void AddPatientIDToOtherPatientIDs(IDataObject patient)
        {
            string patientID = DAIUtil.GetStringValue(patient, PIMConstants.PATIENT_ID);
            String[] existingOtherIDs = DAIUtil.GetStringArrayValue(patient, PIMConstants.OTHER_PATIENT_IDS);
            String[] newOtherIDs;
            // With no existing list, the new list holds only the current ID.
            if (existingOtherIDs == null)
            {
                newOtherIDs = new String[] { patientID };
            }
            else
            {
                newOtherIDs = new String[existingOtherIDs.Length + 1];
                Array.Copy(existingOtherIDs, newOtherIDs, existingOtherIDs.Length);
                newOtherIDs[existingOtherIDs.Length] = patientID;
            }
            ((IDataObjectWriteAccess)patient).SetString(PIMConstants.OTHER_PATIENT_IDS, 16, 10, newOtherIDs);
        }

        /// <summary>
        /// False only for a null paired with an empty string, in either order; every other pair
        /// gives true. Example: (null, "") gives false, while (null, null) and ("", "") give true.
        /// A non-null value in the pair must be an IString.
        /// </summary>
        private static bool CheckEmptyValues(IDataAttributeValue valueOne, IDataAttributeValue valueTwo)
        {
            bool bValidCase = true; 
            if ((valueOne == null && valueTwo != null && ((IString)valueTwo).Value == "") || (valueTwo == null && valueOne != null && ((IString)valueOne).Value == "")) 
            { 
                bValidCase = false; 
            } 
            return bValidCase; 
        }
    }
}
