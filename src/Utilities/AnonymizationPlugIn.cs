/*
 * Replaces identifying values in DICOM data objects while keeping the links between objects of one
 * job. The ContextData setter must run before Convert: it loads configured replacement values,
 * sorts the tag arrays used for binary search and builds the filtered list of standard attributes.
 * For each object, Convert collects criteria-specific replacements. It rewrites PatientID and
 * instance UIDs through oldValuesToNewValueMapping, which lasts for the plugin instance, then
 * replaces configured attributes and finally remaps reference UIDs. Presentation states take their
 * own path only until an object with no PatientID has been seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataSet;
using Tag = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag;
using DicomUIDGenerator = Zentevik.EvvaVex.Private.Base.Utilities.DicomUIDGenerator;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class AnonymizationPlugIn : IConversion, IContextData
    {
        /// <summary>
        /// Besides the length kept for generated values of tag 0x00080050, UpdateData compares the
        /// stored representation code against this value.
        /// </summary>
        private const int MaxLengthForSHAttribute = 16;
        /// <summary>
        /// These two mandatoriness codes make GetReplacingValue produce a placeholder instead of
        /// returning null.
        /// </summary>
        private const int MandatorinessMandatory = 0;
        private const int MandatorinessMandatoryConstant = 1;
        
        private IDataObject inParamsData; //AnonymizationPlugIn data from xml file
        /// <summary>
        /// Last PatientID replacement chosen. It persists across Convert calls and is also the
        /// fallback for tag 0x00100010 in UpdateData and GetReplacingValue.
        /// </summary>
        private string newPatientID;
        
        //Composite/Image specific: PatientID, StudyInstanceUID, SeriesInstanceUID, SOPInstanceUID
        private uint [] compositeKeyTags = new uint [] { 0x00100020, 0x0020000D, 0x0020000E, 0x00080018 };
        //Map old Values to new Values - to make anonymized data to fit relationships: StudyInstanceUID, SeriesInstanceUID, ReferencedSOPInstanceUID
        private uint[] referenceKeyTags = new uint [] { 0x0020000D, 0x0020000E, 0x00081155 };
        /// <summary>
        /// Tag-to-constant map from the context data's 0x3001146E list; rebuilt on every
        /// ContextData set.
        /// </summary>
        private Dictionary<uint, string> tagToValueMapping = new Dictionary<uint, string>();
        /// <summary>
        /// Per-object overrides from the first matching criterion. They are filled at the start of
        /// Convert, cleared at its end and checked before tagToValueMapping.
        /// </summary>
        private Dictionary<uint, string> criteriaTagToValueMapping = new Dictionary<uint, string>();
        //Jobs which contain atleast one patient with patientID as Empty,shall not have Constant patientID 
        //even if anonymization plugin is configured to do so. Else objects will be written with patientID = empty in the device.
        private bool jobContainAnyPatientWithNullPatientID = false;
        //Map old Values to new Values , which is sharable at plugin level - to make anonymized data to fit relationships
        private Dictionary<string, string> oldValuesToNewValueMapping = new Dictionary<string, string>();

        //Extra attributes to be anonymized
        private uint[] skipAnonymization = null;
        private int[] anonymizedAttributes = null;
        /// <summary>
        /// ContextData must be set before Convert, because UpdateAnonymizedDICOMAttributes reads
        /// this array's Length.
        /// </summary>
        private uint[] dicomAnonymizedAttributesFiltered = null; //without compositeKeyTags and skipAnonymization tags
        /// <summary>
        /// Created on the first criterion check and reused afterwards.
        /// </summary>
        private CompositeFilterHelper filterHelper = null;

        /// <summary>
        /// Handles each key tag in every nested object that carries it. Once the setter has sorted
        /// compositeKeyTags, the order is SOPInstanceUID, PatientID, StudyInstanceUID,
        /// SeriesInstanceUID. As a result, deIdJob is still false when SOPInstanceUID is handled.
        /// </summary>
        public void CacheAndRepairIdentifyingAttribute(IDataObject composite, bool isImage)
        {
            string attrValue;
            //Image has unique StudyInstanceUID , series Instance UID and SOPInstance UID, still regenerate it
            bool deIdJob = false;

            for (int i = 0; i < compositeKeyTags.Length; i++)
            {
                ArrayList objsWithCurrentKeyTag = new ArrayList();
                //Get the composite Object
                DAIUtil.FindTagInNestedDataObjects (composite , compositeKeyTags[i], objsWithCurrentKeyTag);
                // Checking IsOn first avoids building the message when this log event is off.
                if (LogEvent.anonymizePlugIn.IsOn)
                    Log.LogInfo(LogEvent.anonymizePlugIn, objsWithCurrentKeyTag.Count + " objects found containing the tag " + Tag.ToString(compositeKeyTags[i]));

                bool skipCurrentAttrib = false;
                if ( skipAnonymization != null)
                {
                    // BinarySearch needs skipAnonymization sorted, which the setter does; a
                    // skipped key tag keeps its original value in every object.
                    skipCurrentAttrib = (Array.BinarySearch(skipAnonymization, compositeKeyTags[i]) > -1);
                    if (skipCurrentAttrib)
                        continue;
                }

                //anonymize the found elements
                IEnumerator objectEnumerator = objsWithCurrentKeyTag.GetEnumerator();

                while (objectEnumerator.MoveNext()) //get DataObject IENumeration gets non-readable dataset
                {
                    //get the object that has the tag and anonymize it
                    IDataObject obj = (IDataObject)objectEnumerator.Current;
                    
                    //Get each tag's existing value
                    attrValue = DAIUtil.GetStringValue(obj, compositeKeyTags[i]);
                    string newValue = null;
                    switch (compositeKeyTags[i])
                    {
                        case 0x00100020:
                            //search if patient id is already replaced
                            bool gotNewValue = false;
                            // Lookup order is: an existing mapping for this old ID, a criteria
                            // value, the configured constant, then a new GUID. The result is
                            // stored, so two objects with PatientID P1 and no configured value
                            // both get the same GUID.
                            if (attrValue != null)
                            {
                                gotNewValue = oldValuesToNewValueMapping.TryGetValue(attrValue, out newPatientID);
                                if (!gotNewValue)
                                    gotNewValue = criteriaTagToValueMapping.TryGetValue(compositeKeyTags[i], out newPatientID);
                                if (newPatientID == null && !gotNewValue)
                                    gotNewValue = tagToValueMapping.TryGetValue(compositeKeyTags[i], out newPatientID);
                                if (newPatientID == null && !gotNewValue)
                                    newPatientID = Guid.NewGuid().ToString();
                                oldValuesToNewValueMapping[attrValue] = newPatientID;
                            }
                            else
                            {
                                // With no PatientID there is no key to map on, so nothing is
                                // cached. Without a configured value, each such object gets its
                                // own new GUID.
                                gotNewValue = criteriaTagToValueMapping.TryGetValue(compositeKeyTags[i], out newPatientID);
                                if (!gotNewValue && newPatientID == null)
                                    gotNewValue = tagToValueMapping.TryGetValue(compositeKeyTags[i], out newPatientID);
                                if (!gotNewValue && newPatientID == null)
                                    newPatientID = Guid.NewGuid().ToString();
                                // deIdJob makes this call's StudyInstanceUID and SeriesInstanceUID
                                // fresh and uncached. The field flag persists and sends later
                                // presentation states down the image path in Convert.
                                deIdJob = true;
                                jobContainAnyPatientWithNullPatientID = true;
                            }
                            
                            DAIUtil.SetStringValue(obj, 0x00100020, newPatientID);
                            break;

                        case 0x0020000E:
                            // Series UIDs change here only for images; presentation states remap
                            // theirs in AnonymizePresentationState.
                            if (isImage)
                            {
                                newValue = null;
                                if (deIdJob)
                                    newValue = DicomUIDGenerator.DicomUID;
                                else if (attrValue != null)
                                    newValue = GetNewValueFromCache(attrValue);
                                if (newValue != null)                                
                                    DAIUtil.SetStringValue (obj, 0x0020000E, newValue);                                
                            }
                        break;

                        // Going through the cache maps a repeated old UID to one new UID across
                        // objects, so study, series and instance links survive.
                        case 0x00080018:
                        case 0x0020000D:
                            newValue = null;                            
                            if (deIdJob)
                                newValue = DicomUIDGenerator.DicomUID;
                            else if (attrValue != null)
                                newValue = GetNewValueFromCache(attrValue);
                            if ( newValue != null)
                                DAIUtil.SetStringValue(obj, compositeKeyTags[i], newValue);
                             
                            break;
                    }//end of switch statement(attrTag)
                }//end of while(objectEnumerator.MoveNext())//get Data Object)                
            }//end of for statement(compositeKeyElements[i])
        }

        private string GetNewValueFromCache(string oldValue)
        {
            string newValue = null;
            // A null oldValue would throw in TryGetValue, so callers pass only non-null values.
            if (!oldValuesToNewValueMapping.TryGetValue(oldValue, out newValue))
            {
                // If oldValue is already one of the generated values, null is returned and callers
                // leave the attribute alone. This keeps UpdateReferences from replacing study and
                // series UIDs a second time: once 1.2.3 maps to X, a lookup of X returns null.
                // ContainsValue scans every stored value.
                if (!oldValuesToNewValueMapping.ContainsValue(oldValue))
                    newValue = DicomUIDGenerator.DicomUID;
                if (newValue != null)                
                    oldValuesToNewValueMapping[oldValue] = newValue;                
            }
            return newValue;
        }

        private void AnonymizeImage(IDataObject composite)
        {
            //Cache and Repair Identifying Attributes first
            CacheAndRepairIdentifyingAttribute(composite, true);
            // Runs after the identifying pass, so GetReplacingValue and UpdateReferences see the
            // new UIDs.
            UpdateAnonymizedAttributes(composite);
        }

        //Anonymize the attributes
        private void UpdateAnonymizedAttributes(IDataObject composite)
        {
            // The standard list runs first, then the configured extra list, which can overwrite
            // the same tags, and references last.
            UpdateAnonymizedDICOMAttributes(composite);
            UpdateAnonymizedExtraAttributes(composite);

            //update references
            UpdateReferences(composite);
        }
        private void UpdateReferences(IDataObject compositeObject)
        {
            // A ReferencedSOPInstanceUID naming an object not yet converted gets a new UID stored
            // under its old value. That object then receives the same UID when this instance
            // converts it later.
            for (int i = 0; i < referenceKeyTags.Length; i++)
            {
                ArrayList objsWithCurrentKeyTag = new ArrayList();
                //Get the composite Object
                DAIUtil.FindTagInNestedDataObjects(compositeObject, referenceKeyTags[i], objsWithCurrentKeyTag);

                //anonymize the found elements
                IEnumerator objectEnumerator = objsWithCurrentKeyTag.GetEnumerator();

                while (objectEnumerator.MoveNext()) //get DataObject IENumeration gets non-readable dataset
                {
                    //get the object that has the tag and anonymize it
                    IDataObject obj = (IDataObject)objectEnumerator.Current;
                    
                    //Get each tag's existing value
                    string attrValue = DAIUtil.GetStringValue(obj, referenceKeyTags[i]);
                    if (string.IsNullOrEmpty(attrValue))
                        continue;
                    
                    string newValue = null;
                    newValue = GetNewValueFromCache(attrValue);
                    if (newValue != null)                    
                        DAIUtil.SetStringValue(obj, referenceKeyTags[i], newValue);                     
                }                
            }
        }

        private void UpdateData(IDataObject composite, uint tag, int dicomVR, int dorlelioVR, string anonymised)
        {
            // A stored representation code equal to 16 clears the attribute as a string array and
            // skips the VR switch entirely.
            if (dorlelioVR == MaxLengthForSHAttribute)
            {
                DAIUtil.SetStringArrayValue(composite, tag, null);
                return;
            }

            switch (dicomVR)
            {
                case DataSetValueRepresentations.PN:
                    // A missing replacement for 0x00100010 falls back to the current PatientID
                    // replacement, which is null if none has been chosen yet in this instance.
                    if (tag == 0x00100010 && (anonymised == null))
                        anonymised = newPatientID;
                    DAIUtil.SetStringValue(composite, tag, anonymised, dicomVR);
                    break;

                case DataSetValueRepresentations.UI:
                    // UI attributes never keep an empty replacement; a fresh UID is generated
                    // instead.
                    if (string.IsNullOrEmpty(anonymised))
                        anonymised = DicomUIDGenerator.DicomUID;
                    DAIUtil.SetStringValue(composite, tag, anonymised, dicomVR);
                    break;

                case DataSetValueRepresentations.SH:
                    // For 0x00080050 with no configured value, a generated UID is cut to its last
                    // 16 characters; a 30-character UID keeps characters 14 to 29.
                    if (tag == 0x00080050 && anonymised == null)
                    {
                        anonymised = DicomUIDGenerator.DicomUID;
                        if (anonymised.Length > MaxLengthForSHAttribute)
                            anonymised = anonymised.Substring(anonymised.Length - MaxLengthForSHAttribute);
                    }
                    DAIUtil.SetStringValue(composite, tag, anonymised, dicomVR);
                    break;

                case DataSetValueRepresentations.AS:
                case DataSetValueRepresentations.CS:
                case DataSetValueRepresentations.DA:
                case DataSetValueRepresentations.LO:
                case DataSetValueRepresentations.LT:
                case DataSetValueRepresentations.ST:
                case DataSetValueRepresentations.TM:
                    // For these VRs a null replacement is passed through to SetStringValue
                    // unchanged.
                    DAIUtil.SetStringValue(composite, tag, anonymised, dicomVR);
                    break;

                case DataSetValueRepresentations.SQ:
                    DAIUtil.SetDataObjectArrayValue(composite, tag, null);
                    break;

                case DataSetValueRepresentations.DS:
                    // A null replacement stores 0. Any other text goes through double.Parse with
                    // the current culture and throws FormatException if it is not a number.
                    DAIUtil.SetDoubleStringValue (composite, tag, anonymised == null ? default(double): double.Parse (anonymised));
                    break;

                // Any other VR, including -1 when no representation was found, gets its value set
                // to null when the attribute allows modification.
                default:
                    IDataAttribute attrib = composite.GetAttribute(tag);
                    IDataAttributeModifyValue attribModify = attrib as IDataAttributeModifyValue;                    
                    if (attribModify != null)
                    {
                        attribModify.Value = null;
                    }
                    break;
            }
        }

        private void AnonymizePresentationState(IDataObject psComposite)
        {
            //Cache and Repair Identifying Attributes first
            CacheAndRepairIdentifyingAttribute(psComposite, false);            
           
            // CacheAndRepairIdentifyingAttribute skips the series UID for presentation states, so
            // it and referenced SOP instance UIDs are mapped here through the cache. dataObjList
            // accumulates across both tags.
            uint [] elementsWithUIDs = new uint[]{0x00081155, 0x0020000E};//ReferencedSOPInstanceUID, SeriesInstanceUID
            IList dataObjList = new ArrayList ();
            for (int i = 0; i < elementsWithUIDs.Length; i++)
            {
                DAIUtil.FindTagInNestedDataObjects (psComposite, elementsWithUIDs[i], dataObjList);
                
                IEnumerator enu = dataObjList.GetEnumerator ();
                while (enu.MoveNext ())
                {
                    IDataObject psObj = enu.Current as IDataObject;
                    string oldValue = DAIUtil.GetStringValue(psObj, elementsWithUIDs[i]);
                    if (oldValue != null)
                    {
                        string newValue = null;
                        newValue = GetNewValueFromCache(oldValue);
                        if (newValue != null)
                            DAIUtil.SetStringValue(psObj, elementsWithUIDs[i], newValue);
                    }
                }
            }
            // UpdateReferences then meets these values as already generated and leaves them
            // unchanged.
            UpdateAnonymizedAttributes(psComposite);
        }

        public IDataObject ContextData
        {
            get
            {
                return inParamsData;
            }
            set
            {
                inParamsData = value;
                UpdateTagToValueMapping();
                // value must implement IDataObjectReadAccess, or these casts throw
                // InvalidCastException.
                anonymizedAttributes = ((IDataObjectReadAccess)value).GetInt32(0x3001101A);
                skipAnonymization = ((IDataObjectReadAccess)value).GetUInt32(0x3001149B);            
                if (skipAnonymization != null)
                    Array.Sort<uint>(skipAnonymization);

                // Sorting in place makes the BinarySearch calls here and in
                // CacheAndRepairIdentifyingAttribute valid. It also fixes the order in which key
                // tags are processed.
                Array.Sort<uint>(compositeKeyTags);
                ArrayList filteredList = new ArrayList(PatientAnonymization.DicomAnonymizedAttributes.Length);
                // Keeps each standard anonymized tag that is neither skipped nor a composite key,
                // since key tags are rewritten by CacheAndRepairIdentifyingAttribute. A listed tag
                // that also appears in skipAnonymization is left out and keeps its value.
                for (int i = 0; i < PatientAnonymization.DicomAnonymizedAttributes.Length; i++)
                    if (skipAnonymization == null || Array.BinarySearch(skipAnonymization, PatientAnonymization.DicomAnonymizedAttributes[i]) <= -1)
                        if(Array.BinarySearch(compositeKeyTags , PatientAnonymization.DicomAnonymizedAttributes[i]) <= -1)
                            filteredList.Add(PatientAnonymization.DicomAnonymizedAttributes[i]);
                dicomAnonymizedAttributesFiltered = (uint[])filteredList.ToArray(typeof(uint));                
            }
        }

        private void UpdateTagToValueMapping()
        {            
            // Clearing first makes a new context replace the earlier constants rather than merge
            // with them; a tag listed twice keeps its last value.
            tagToValueMapping.Clear();
            IDataObject[] customAnomymizationValue = DAIUtil.GetDataObjectArrayValue(inParamsData, 0x3001146E); 
             if (customAnomymizationValue != null)
            {
                for (int loopIndex = 0; loopIndex < customAnomymizationValue.Length; loopIndex++)
                {
                    uint tagNameToBeReplaced = (uint)DAIUtil.GetInt32Value(customAnomymizationValue[loopIndex], 0x3001146F);
                    string replacingValue = DAIUtil.GetStringValue(customAnomymizationValue[loopIndex], 0x30011470);
                    tagToValueMapping[tagNameToBeReplaced] = replacingValue;
                }
            }
        }

        private void UpdateTagToValueMappingIfCriteriaMatches(IDataObject composite)
        {
            IDataDictionary dictionary = DAIDictionaryUtil.DICOMDictionary;
            IDataObject[] criteriaReplacementMapList = DAIUtil.GetDataObjectArrayValue(inParamsData, 0x300114B6);
            if (criteriaReplacementMapList != null)
            {                
                for (int i = 0; i < criteriaReplacementMapList.Length; i++)
                {
                    string criteria = DAIUtil.GetStringValue(criteriaReplacementMapList[i], 0x300114B7);
                    if (criteria != null)
                        criteria = criteria.Replace('`', '\"'); //replace ` with ""
                    if (!string.IsNullOrEmpty(criteria) &&(criteriaReplacementMapList[i].HasAttribute(0x3001146E)))
                    {
                        if (filterHelper == null)
                            filterHelper = new CompositeFilterHelper();
                        
                        // Only the first matching criterion that has a replacement list is
                        // applied. The break also ends the search when the matching entry yields
                        // no list.
                        if (filterHelper.IsMatch (criteria, composite))
                        {                            
                            IDataObject[] customAnomymizationValue = DAIUtil.GetDataObjectArrayValue(criteriaReplacementMapList[i], 0x3001146E);
                            if (customAnomymizationValue == null)
                                break;
                            for (int loopIndex = 0; loopIndex < customAnomymizationValue.Length; loopIndex++)
                            {
                                uint tagNameToBeReplaced = (uint)DAIUtil.GetInt32Value(customAnomymizationValue[loopIndex], 0x3001146F);
                                string replacingValue = DAIUtil.GetStringValue(customAnomymizationValue[loopIndex], 0x30011470);
                                criteriaTagToValueMapping[tagNameToBeReplaced] = replacingValue;
                            }                            
                            break;
                        }
                    }
                }
            }
        }
       
        public IDataObject Convert(IDataObject  dataObjectIn)
        {
            // Criteria values are collected before the identifying pass, so they can override
            // PatientID as well.
            UpdateTagToValueMappingIfCriteriaMatches(dataObjectIn);
            // Once any object handled by this instance had no PatientID, presentation states are
            // treated as images, so their series UID is also rewritten in the identifying pass.
            if (DICOMUtils.IsPresentationState(dataObjectIn) && !jobContainAnyPatientWithNullPatientID)
                AnonymizePresentationState(dataObjectIn);
            else
                AnonymizeImage(dataObjectIn);
           
            // Clearing here keeps one object's criteria values from applying to the next object.
            criteriaTagToValueMapping.Clear();
            return dataObjectIn;
        }

        private void UpdateAnonymizedExtraAttributes(IDataObject composite)
        {
            if (anonymizedAttributes == null || anonymizedAttributes.Length == 0)
                return;            
            IDataObjectTypeDefinition typedef = null;
            IDataDictionary dic = null;
            // Without a dictionary, both VRs stay -1 and mandatoriness stays
            // Mandatoriness_Optional for every tag.
            if (inParamsData is IGetDataDictionary)
            {
                dic = ((IGetDataDictionary)inParamsData).Dictionary;                                    
                string type = composite.Type;
                typedef = dic.GetObjectTypeDefinition(type);               
            }
                        
            for (int i = 0; i < anonymizedAttributes.Length; i++)
            {
                int obligatory = DICOMUtils.Mandatoriness_Optional;
                int dorlelioVR = -1;
                int dicomVR = -1;
                uint tag = (uint)anonymizedAttributes[i];              

                if (composite.HasAttribute(tag))
                {
                    bool isNotInDictionary = false;

                    if (dic != null && typedef != null)
                    {
                        try
                        {
                            obligatory = (int)typedef.GetMandatoriness(tag);
                        }
                        catch (NotPresentException)
                        {
                            // A tag missing from the type definition is passed on as isPrivateTag.
                            // GetReplacingValue then falls through to a placeholder whatever the
                            // mandatoriness.
                            isNotInDictionary = true;
                            obligatory = DICOMUtils.Mandatoriness_Optional;
                        }
                        IDataAttributeDefinition definition = dic.AttributeDefinition(tag);
                        if (definition != null)
                        {
                            dorlelioVR = definition.Representation;
                            dicomVR = definition.DICOMRepresentation;
                        }
                    }

                    string newValue = null;

                    //find user defined value first
                    bool gotValue = criteriaTagToValueMapping.TryGetValue (tag , out newValue);
                    if (!gotValue)
                         gotValue = tagToValueMapping.TryGetValue(tag, out newValue);
                    if (!gotValue)
                        newValue = GetReplacingValue(composite, newValue, tag, obligatory, dicomVR, isNotInDictionary);
                    UpdateData(composite, tag, dicomVR, dorlelioVR, newValue);
                }
            }
        }
        
        private void UpdateAnonymizedDICOMAttributes(IDataObject composite)
        {
            for (int i = 0; i < dicomAnonymizedAttributesFiltered.Length; i++)
            {
                uint tag = dicomAnonymizedAttributesFiltered[i];
                
                // Unlike the extra list, these tags get no generated placeholder; without a
                // configured value, UpdateData gets null and applies its per-VR default.
                IDataAttributeValue attrVal = DAIUtil.GetAttributeValue(composite, tag);

                if (attrVal != null)
                {                   
                    string newValue = null;

                    //find user defined value first
                    bool gotValue = criteriaTagToValueMapping.TryGetValue(tag, out newValue);
                    if (!gotValue)
                        gotValue = tagToValueMapping.TryGetValue(tag, out newValue);
                    
                    int dicomVr = -1;
                    int dorlelioVR = -1;
                    // The VR comes from the stored attribute, not from the dictionary.
                    AttributeInfoUtil.GetStoredVRInformation(composite, tag, out dorlelioVR, out dicomVr);
                    UpdateData(composite, tag, dicomVr, dorlelioVR, newValue);
                }
            }
        }

        private string GetReplacingValue(IDataObject composite, string anonymized, uint tag, int mandatoriness, int dicomVR, bool isPrivateTag)
        {
            string newValue = null;
            if (anonymized != null)
                return anonymized;      //Anon DataObject.XML has this attr value defined, return the value directly

            // Mandatory and mandatory-constant tags, and tags missing from the type definition,
            // fall through to a placeholder. Other tags return null, so UpdateData clears or
            // regenerates them by VR.
            switch (mandatoriness)
            {
                case MandatorinessMandatory:
                    break;

                case MandatorinessMandatoryConstant:
                    break;

                default:
                    if (!isPrivateTag)
                        return null;
                    break;
            }
           
            switch (dicomVR)
            {
                case DataSetValueRepresentations.AE:                    
                case DataSetValueRepresentations.CS:                    
                case DataSetValueRepresentations.LO:                    
                case DataSetValueRepresentations.LT:                    
                case DataSetValueRepresentations.PN:                    
                case DataSetValueRepresentations.SH:
                case DataSetValueRepresentations.ST:
                case DataSetValueRepresentations.UT:
                    // For 0x00100020 the object's current StudyInstanceUID is used. Since this
                    // runs after the identifying pass, that is the replacement UID when one was
                    // assigned.
                    if (tag == 0x00100020)
                        newValue = DAIUtil.GetStringValue(composite, 0x0020000D);                
                    else if (tag == 0x00100010)
                        newValue = newPatientID;
                    else
                        newValue = "xxxxxxx";
                    break;

                case DataSetValueRepresentations.AS:
                    newValue = "999D";
                    break;

                case DataSetValueRepresentations.DA:                    
                    newValue = "18010101";
                    break;

                case DataSetValueRepresentations.DT:
                    newValue = "18010101000000";
                    break;

                case DataSetValueRepresentations.TM:
                    newValue = "000000";
                    break;

                case DataSetValueRepresentations.UI:
                    string oldValue = DAIUtil.GetStringValue(composite, tag);
                    // An empty old UID leaves newValue null, and UpdateData's UI case then
                    // generates a fresh UID. A non-empty one reuses or records its mapping, so
                    // references stay consistent.
                    if (!string.IsNullOrEmpty (oldValue) && !oldValuesToNewValueMapping.TryGetValue(oldValue, out newValue))
                    {
                        newValue = DicomUIDGenerator.DicomUID;
                        oldValuesToNewValueMapping[oldValue]= newValue;
                    }
                    break;

                case DataSetValueRepresentations.DS:
                case DataSetValueRepresentations.IS:
                    newValue = "0";
                    break;
                
                default:
                    newValue = "xxxxx";                    
                    break;
            }
            return newValue;
        }       
    }
}
