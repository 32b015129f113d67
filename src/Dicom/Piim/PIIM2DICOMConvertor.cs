/*
 * Converts a composite data object in the proprietary PIIM layout into DICOM form, mostly by
 * editing the given object in place. Convert is the single entry point and runs a fixed sequence
 * of rules. It fills the instance and class UIDs from their DICOM fall-backs and marks the
 * transact status. It then unfolds repeating-group sequences into numbered tag groups and handles
 * multi-frame data according to the context set through ConverterContext. Nested single-item
 * sequences are flattened into their parent, and a default VOI window is added to monochrome
 * images. The lookup-table conversion may hand back a different object, which is the one returned.
 */
using System;
using System.Collections;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;


/// <summary>
/// PIIM to DICOM Convertor
/// </summary>
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	/// <summary>
	/// Implements the conversion interface together with setters for dictionaries and the
	/// conversion context; ConverterContext must be set before Convert for the multi-frame rules to
	/// apply.
	/// </summary>
	public class PIIM2DICOMConvertor : IConversion,ISetDictionary, ISetConverterContext
    {
		private const uint DorlelioInstanceUidTag = 524320u;
		private const uint DicomSopInstanceUidTag = 4194884u;
		private const uint DorlelioClassUidTag = 524336u;
		private const uint DicomSopClassUidTag = 4194885u;
		private const uint TransactScuStatusTag = 536940643u;
		private const uint PiimSopClassUidTag = 524310u;
		private const uint SeriesInstanceUidTag = 524312u;
		private const uint ReferencedStudyComponentSequenceTag = 528657u;
		private const uint ReferencedSeriesInstanceUidTag = 528725u;
		private const uint ReferencedSopInstanceUidTag = 528720u;
		private const uint ReferencedImageSequenceTag = 528704u;
		private const uint PlaneIdTag = 536940625u;
		private const uint OverlayTag = 536940645u;
		private const uint IconImageSequenceTag = 536940646u;
		private const uint IconImageOffsetTag = 536940633u;
		private const uint ModalityLutTransformSequenceTag = 536940648u;
		private const uint DisplayShutterSequenceTag = 536940649u;
		private const uint SpatialTransformationSequenceTag = 536940650u;
		private const uint SopInstanceRefTag = 536940654u;
		private const uint MrSpectroscopySequenceTag = 536940752u;
		private const uint VoiLutFunctionTag = 536940787u;
		private const uint NumberOfFramesTag = 2621448u;
		private const uint FrameIncrementPointerTag = 2621449u;
		private const uint FrameCompositesTag = 268505102u;
		private const uint ShutterOverlayGroupTag = 1578531u;
		private const uint PixelDataTag = 2145386512u;
		private const uint PhotometricInterpretationTag = 2621444u;
		private const uint BitsStoredTag = 2621697u;
		private const uint WindowCenterTag = 2625616u;
		private const uint WindowWidthTag = 2625617u;
		private const int OverlayGroupStart = 0x6000;
		private const string GrayscaleSoftcopyPresentationStateSopClass = "1.2.840.10008.5.1.4.1.1.11.1";
		private const string ElsewhereStatus = "ELSEWHERE";

        /// <summary>
        /// Shared fall-back dictionary, used when a data object does not expose its own dictionary
        /// and when attributes are written through DataItemsFactoryUtil.SetAttribute.
        /// </summary>
        private static IDataDictionary piimDicomDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;

		/// <summary>
		/// Module name looked up in the DICOM dictionary to decide whether a single-frame image may
		/// drop its multi-frame attributes.
		/// </summary>
		private static string mfModuleName = "Multi-Frame";

		/// <summary>
		/// Holds a PIIMConversionContext value as an int; the multi-frame rules act only when it
		/// equals Image or Convert2MFImage.
		/// </summary>
		private int converterContext;

		private IDataDictionary dataDictOfExporter;

		private IDataDictionary dataDictForId;

		#region PublicMethods
		/// <summary>
		/// Converts PIM dicom object to DORLELIO dicom object
		/// </summary>
		public virtual IDataObject Convert(IDataObject dataObjectIn)
		{

			if (LogEvent.dorlelioConverter.isOn)
			{
				Log.LogInfo(LogEvent.dorlelioConverter, "Converting PIIM-compliant-composite to DICOM.");
			}
			// Rule:  ensure that DorlelioInstanceUid (524320) is present, taking dicomSOPInstanceUID (4194884) as fall-back
			EnsureAttributeAndValue( dataObjectIn, DorlelioInstanceUidTag, DicomSopInstanceUidTag, true, false );

			// Rule:  ensure that DorlelioClassUid (524336) is present, taking dicomSOPClassUID (4194885) as fall-back
			EnsureAttributeAndValue( dataObjectIn, DorlelioClassUidTag, DicomSopClassUidTag, true, false );
            


			// Rule:  Setting value of 536940643 ( Transact SCU Status) to ELSEWHERE, which emphasises that the study
			// is persisted in locations other than DORLELIO
			if (dataObjectIn.HasAttribute(TransactScuStatusTag) )
			{
                // Only the values LOCAL and RIS are replaced; any other existing status is kept
                // unchanged.
                if (DAIUtil.GetStringValue(dataObjectIn, TransactScuStatusTag).Equals("LOCAL") || DAIUtil.GetStringValue(dataObjectIn, TransactScuStatusTag).Equals("RIS") )
                {
                    DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)dataObjectIn, TransactScuStatusTag, ElsewhereStatus);
                }
			}
			else
			{
				// A missing status is always added, so every converted object leaves with this
				// attribute present.
				DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)dataObjectIn, TransactScuStatusTag, ElsewhereStatus);
			}

			#region ConversionRulesForAll
			// Runs before ConvertRepeatingGroups and the multi-frame rules; it only touches the
			// first item of the referenced study component sequence.
			ConvertReferencedStudyComponentSequence(dataObjectIn);
			// Must run before ConvertDisplayShutter, because that step reads the plane id
			// attribute, which this step can produce at the top level from the overlay items.
			ConvertRepeatingGroups(dataObjectIn);
			// Uses converterContext: in Image context it may strip frame attributes, and in
			// Convert2MFImage context it converts each frame composite separately.
			ConvertMultiFrameComposite(dataObjectIn);
			#endregion

			#region ConversionRulesForSituationsSpecificToImages
			//Get the SOP Class information to determine the type of dataObject
			string sopUID = DAIUtil.GetStringValue(dataObjectIn, PiimSopClassUidTag);
			// Presentation-state objects skip the shutter, modality LUT and spatial transformation
			// flattening below; the remaining rules apply to every object.
			bool presentationState = DICOMUtils.IsPIIMSpecialisedPresentationState(sopUID);
			// MUST DO TO CONVERT SHUTTER
			if (!presentationState)
			{
				// Besides the shutter sequence, this also turns a top-level plane id into the
				// shutter overlay group attribute.
				ConvertDisplayShutter(dataObjectIn);
				ConvertNestedSequenceToComposite(dataObjectIn, ModalityLutTransformSequenceTag, "ModalityGLTrafoSequence");
				ConvertNestedSequenceToComposite(dataObjectIn, SpatialTransformationSequenceTag, "SpatialTransformationSequence");
			}
			#endregion

			#region ConversionRulesForSituationsSpecificToPresentationStates

			//MUST DO TO CNV VOI PRESENTATION STATE
			AddVOILUTtoImage(dataObjectIn);

			#endregion

			#region AddingCodingSchemes

			// The returned object replaces dataObjectIn, so the following SOP instance reference
			// removal and the return value both refer to the converted object.
			dataObjectIn = DICOMUtils.ConvertLookupTableData(dataObjectIn);
       
			#endregion

			#region RemoveSOPInstanceRef
			
			// The SOP instance reference is removed last, after every rule that may read it has
			// run.
			if(dataObjectIn.HasAttribute(SopInstanceRefTag))
			{
				// remove tmp. data from the PIIM composite
				((IDataObjectWriteAccess)dataObjectIn).RemoveTag(SopInstanceRefTag);
			}

			#endregion
           
			// The input object has been modified in place, apart from whatever
			// ConvertLookupTableData changes.
			return dataObjectIn;
	}
	#endregion

		#region PrivateMethods


		/// <summary>
		/// Makes sure requiredTag exists, copying the value of fromTagFallBack into it when it is
		/// missing or has no value. With no fall-back value, valueRequired makes it throw, and
		/// otherwise presenceRequired adds an empty attribute. Convert passes presence true and
		/// value false, so a missing fall-back never throws there. A representation mismatch still
		/// throws.
		/// </summary>
		private void EnsureAttributeAndValue(IDataObject dataObjectToModify, uint requiredTag, uint fromTagFallBack, bool presenceRequired, bool valueRequired)
		{
			// Check to see if rule is already met
			if (dataObjectToModify.HasAttribute(requiredTag))
			{
				// An attribute that is present but has a null value does not satisfy the rule, so
				// processing continues and tries the fall-back.
				IDataAttributeValue curValue = dataObjectToModify.GetAttributeValue(requiredTag);
				if (curValue != null)
				{
					// Rule already met - exit
					return;
				}
			}

			// Build info about required attribute from PIIM dictionary
			IDataAttribute reqAtt = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomContext);
            
			// The object's own dictionary is preferred so that the new attribute gets the same
			// representations as the rest of that object.
			IDataDictionary dictionary = null;
			IGetDataDictionary dictionaryContainer = dataObjectToModify as IGetDataDictionary;

			if (dictionaryContainer != null)
			{
				dictionary = dictionaryContainer.Dictionary;
			}
			else
			{
				dictionary = piimDicomDictionary;
			}

			((IPkgDataAttribute)reqAtt).Init(requiredTag, dictionary);

			// Lookup the fall-back
			IDataAttributeValue fallBackValue = null;
			// A missing fall-back attribute and a fall-back with a null value are handled alike,
			// through the no-value branch below.
			IDataAttribute fallBackAtt = dataObjectToModify.GetAttribute(fromTagFallBack);
			if (fallBackAtt != null)
			{
				fallBackValue = fallBackAtt.Value;
			}


			if (fallBackValue == null)
			{

				// Fall-back wasn't found. No value will be added to the required attribute
				if (valueRequired)
				{
					//if value is still needed - report error
					string msg = "Can't ensure value for tag " + Tag.ToString(requiredTag) + ": no fall-back value.";
					// The error is logged before throwing, so the reason is recorded even if a
					// caller swallows the exception.
					Log.LogNonRecoverableError(LogEvent.dorlelioConverter, msg);
					throw new FailException(msg);
				}
				else if (presenceRequired)
				{
					// Otherwise - add an attribute without a value
					IDataObjectModify dataObjectModify = dataObjectToModify as IDataObjectModify;
					// Objects that support attribute insertion get the prepared empty attribute;
					// others fall back to a generic write using representations looked up in the
					// dictionary.
					if (dataObjectModify != null)
					{
						((IDataAttributeModifyValue)reqAtt).SetNoValue();
						dataObjectModify.AddAttribute(reqAtt);
					}
					else
					{
						DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess)dataObjectToModify,
						                                 requiredTag, 
						                                 DAIDictionaryUtil.GetDORLELIOValueRepresentation(requiredTag, dictionary), 
						                                 DAIDictionaryUtil.GetDICOMValueRepresentation(requiredTag, dictionary),
						                                 null, null,dictionary);
					}
				}
			}
			else
			{
				// Without a dictionary the required attribute has no known representation, so it
				// takes the fall-back's; this also means the mismatch check below then passes.
				if (dictionary == null)
				{
					((IPkgDataAttribute)reqAtt).DORLELIORepresentation = fallBackAtt.DORLELIORepresentation;
				}

				// Copying a value across different DORLELIO representations is refused. It throws
				// instead of writing a value of the wrong type.
				if (fallBackAtt.DORLELIORepresentation != reqAtt.DORLELIORepresentation)
				{
					string msg = "DORLELIO representations don't match.";
					Log.LogNonRecoverableError(LogEvent.dorlelioConverter, msg);
					throw new FailException(msg);
				}

				// Copy the attribute information from the fall-back attribute
				IDataAttribute valueAttribute = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomContext);
				// The value comes from a freshly initialised copy of the fall-back attribute, not
				// from fallBackAtt itself.
				valueAttribute.InitFrom(fallBackAtt);

				// Transfer the value to the required attribute
				((IDataAttributeModifyValue)reqAtt).Value = valueAttribute.Value;

				// Copy the value into the required attribute - transferring ownership of the data
				IDataObjectModify dataObjectModify = dataObjectToModify as IDataObjectModify;
				// Same two write paths as the no-value branch: direct insertion when supported,
				// otherwise a generic set with the required attribute's representation.
				if (dataObjectModify != null)
				{
					dataObjectModify.AddAttribute(reqAtt);
				}
				else
				{
					DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess)dataObjectToModify,
					                                 requiredTag,
					                                 reqAtt.DORLELIORepresentation,
					                                 reqAtt.Value,
					                                 null);
				}
			}
		}

		/// <summary>
		/// Works on the first item only; further items, an empty or missing sequence, or a null
		/// first item leave the object unchanged.
		/// </summary>
		private void ConvertReferencedStudyComponentSequence(IDataObject dataObjectIn)
		{
			// Moves the UIDs of the first referenced study component item to their referenced counterparts

			IDataObject[] refSeqArray = DAIUtil.GetDataObjectArrayValue(dataObjectIn, ReferencedStudyComponentSequenceTag);
			if (refSeqArray != null && refSeqArray.Length > 0)
			{
				IDataObject tmpDataObjectIn = refSeqArray[0];
				if (tmpDataObjectIn != null)
				{
					// Each rename removes the old tag from the item and writes its value under the
					// new tag, keeping the stored representations.
					ChangeDataAttributeTag(tmpDataObjectIn, SeriesInstanceUidTag, ReferencedSeriesInstanceUidTag);
					ChangeDataAttributeTag(tmpDataObjectIn, PiimSopClassUidTag, ReferencedSopInstanceUidTag);
				}
			}
		}



		/// <summary>
		/// Both repeating groups go through the same unfolding; the overlay items are keyed by
		/// plane id and the icon image items by icon image offset.
		/// </summary>
		private void ConvertRepeatingGroups(IDataObject compositeObject)
		{
			ConvertRepeatingGroup(compositeObject, OverlayTag, PlaneIdTag);
			ConvertRepeatingGroup(compositeObject, IconImageSequenceTag, IconImageOffsetTag);
		}

		/// <summary>
		/// Unfolds each item of the sequence at rgTag into the parent by adding the item's offset
		/// value to the group of each attribute tag. For example, with offset 2 an attribute in
		/// group G with element E becomes group G+2, element E. The sequence tag itself is removed
		/// afterwards, even when no items were read.
		/// </summary>
		private void ConvertRepeatingGroup(IDataObject compositeObject, uint rgTag, uint groupOffsetTag)
		{
			// Records the offsets already used so that two items cannot be moved onto the same tag
			// group.
			ArrayList groupNrsList = new ArrayList(10);
			if (compositeObject.HasAttribute(rgTag))
			{
				IDataObject[] repeatedGroups = ((IDataObjectReadAccess)compositeObject).GetDataObject(rgTag);
				if (repeatedGroups != null)
				{
					for (int loop=repeatedGroups.Length,i=0;i<loop;i++) 
					{
						IDataObject repeatedGroup = repeatedGroups[i];
						// Items that carry their own referenced image sequence cannot be unfolded
						// and abort the whole conversion.
						if (repeatedGroup.HasAttribute(ReferencedImageSequenceTag))
						{
							throw new FailException("dicomReferencedImageSequence cannot be converted to repeating group."); 
						}

						// Get the group number
						int groupNumber = -1;
						int[] offsetValue = null;
						if(repeatedGroup.HasAttribute(groupOffsetTag))
						{
							// Only the first value of the offset attribute is used; a missing
							// attribute or null result is a hard failure.
							offsetValue = ((IDataObjectReadAccess)repeatedGroup).GetInt32(groupOffsetTag);
						}
						if (offsetValue == null)
						{
							Log.LogNonRecoverableError(LogEvent.dorlelioConverter, "Mandatory repeating group tag missing:" + Tag.ToString(groupOffsetTag));
							throw new FailException();
						}

						groupNumber = offsetValue[0];
						
						// The duplicate check runs before the parity check, so a repeated odd
						// offset is reported as a duplicate.
						if (groupNrsList.Contains(groupNumber))
						{
							Log.LogNonRecoverableError(LogEvent.dorlelioConverter, "Duplicate repeating group number:" + groupNumber + " for group: " + Tag.ToString(rgTag));
							throw new FailException();
						}
						else
						{
							groupNrsList.Add(groupNumber);
						}

						// Odd offsets fail; an even offset below 0 or above 30, such as 32, only
						// logs a warning and is still applied.
						if (groupNumber%2 != 0)
						{
							Log.LogNonRecoverableError(LogEvent.dorlelioConverter, "Repeating group numbers must be even:" + groupNumber + " for group: " + groupNumber);
							throw new FailException();
						}
						else if (groupNumber<0 || groupNumber>30)
						{
							Log.LogWarning(LogEvent.dorlelioConverter, "Illegal repeating group number:"+groupNumber);
						}


						// Remove offset attribute
						((IDataObjectWriteAccess)repeatedGroup).RemoveTag(groupOffsetTag);


						// Cycle through the attributes in the repeating group and move them
						uint[] attributeTags = repeatedGroup.AttributeTags;
						// The offset tag was removed just before, so it is not copied into the
						// parent along with the other attributes.
						for (int j=attributeTags.Length,k=0;k<j;k++)
						{
							Tag originalTag = new Tag(attributeTags[k]);
							// The sum is formed in long and then cast back to uint, so a negative
							// offset subtracts from the group number.
							uint groupValue = (uint)((long)originalTag.GetGroup() + (long)groupNumber);
							uint newTag = Tag.GetTag(groupValue, originalTag.GetElement());
							uint attributeTag = originalTag.GetTag();
							int dorlelioRepresentation = DAIUtil.GetDORLELIOValueRepresentation(repeatedGroup, attributeTag);
							// Objects that support direct attribute setting receive the value with
							// both representations; others take one of the typed writes below.
							IDataObjectAttributeModify objectAttributeModify = compositeObject as IDataObjectAttributeModify;
							if(objectAttributeModify != null)
							{
								objectAttributeModify.SetAttributeValue(newTag,
								                               dorlelioRepresentation,
								                               DAIUtil.GetDicomValueRepresentation(repeatedGroup, attributeTag),
								                               repeatedGroup.GetAttributeValue(attributeTag));
							} 
							else
							{
								switch (dorlelioRepresentation)
								{
									// Single sequence values and sequence arrays need their own
									// typed setters; every other representation goes through the
									// generic SetAttribute with the PIIM-DICOM dictionary.
									case (int) DORLELIOValueRepresentation.SQ:
									{
										IDataObject dataObjectValue = DAIUtil.GetDataObjectValue(repeatedGroup, attributeTag);
										DataItemsFactoryUtil.SetIDataObject((IDataObjectWriteAccess) compositeObject, newTag, dataObjectValue);
										break;
									}
									case (int) DORLELIOValueRepresentation.SQ_ARRAY:
									{
										IDataObject[] dataObjectArrayValue = DAIUtil.GetDataObjectArrayValue(repeatedGroup, attributeTag);
										DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess) compositeObject, newTag, dataObjectArrayValue);
										break;
									}
									default:
									{
										int dicomRepresentation = DAIUtil.GetDicomValueRepresentation(repeatedGroup, attributeTag);
										DataItemsFactoryUtil.SetAttribute(
											(IDataObjectWriteAccess) compositeObject, 
											newTag,
											dorlelioRepresentation, 
											dicomRepresentation,
											repeatedGroup.GetAttributeValue(attributeTag), 
											null, 
											piimDicomDictionary);
										break;
									}
								}
							}
						}
					}
				}
				// Cleanup the original repeating group for Overlay and Icon Image.
				((IDataObjectWriteAccess) compositeObject).RemoveTag(rgTag);
			}
		}

		/// <summary>
		/// Image context: a composite whose frame count is exactly 1 may lose its frame count and
		/// frame increment pointer, and any MR spectroscopy sequence is removed whenever a frame
		/// count is present. Convert2MFImage context: each frame composite is converted as a
		/// single-frame image.
		/// </summary>
		private void ConvertMultiFrameComposite(IDataObject dataObject)
		{
			if(converterContext == (int) PIIMConversionContext.Image)
			{
				if (LogEvent.dorlelioConverter.isOn)
				{
					Log.LogInfo(LogEvent.dorlelioConverter, "Converting PIIM Composite in MFImage Context");
				}

				uint numberOfFrames = NumberOfFramesTag;
				bool convertMFAttributes = false;
                
				if(dataObject.HasAttribute(numberOfFrames))
				{
					// Only a frame count of 1 is considered; any other count keeps the frame
					// attributes.
					int numOfFrames = DAIUtil.GetInt32Value(dataObject, numberOfFrames);
					if(numOfFrames == 1)
					{
						IDataDictionaryModule dictionaryModule = (IDataDictionaryModule)DAIDictionaryUtil.DICOMDictionary;
						string sopInstance = DAIUtil.GetStringValue(dataObject, PiimSopClassUidTag);
						if(sopInstance != null)
						{
							try
							{
								// Maps the SOP class UID to a DICOM object type name used to look
								// up that type's module definitions.
								string objectType = (string) DICOMSOPConstants.sopToDICOMObjectHash[sopInstance];  
								IDataObjectTypeModule dictionaryIM = ((IDataDictionary)dictionaryModule).GetObjectTypeDefinition(objectType) as IDataObjectTypeModule;

								// The frame attributes are dropped only when the object type lists
								// the multi-frame module and the dictionary says it is not
								// mandatory for that type.
								if (dictionaryIM != null && dictionaryIM.GetModuleUsage(mfModuleName) != null && !(dictionaryModule.IsModuleMandatory(mfModuleName, objectType)))
								{
									convertMFAttributes = true;
								}
							}
							catch (NotPresentException){}
						}
					}

					// A NotPresentException during the lookup leaves this flag false, so the frame
					// attributes stay.
					if(convertMFAttributes)
					{
						((IDataObjectWriteAccess)dataObject).RemoveTag(numberOfFrames);
						((IDataObjectWriteAccess)dataObject).RemoveTag(FrameIncrementPointerTag);
					}

					// This removal does not depend on the frame count value or on the module
					// check, only on the frame count attribute being present.
					if(dataObject.HasAttribute(MrSpectroscopySequenceTag))
					{
						((IDataObjectWriteAccess)dataObject).RemoveTag(MrSpectroscopySequenceTag);
					}
				}
			}
			else if(converterContext == (int) PIIMConversionContext.Convert2MFImage)
			{
				if (LogEvent.dorlelioConverter.isOn)
				{
					Log.LogInfo(LogEvent.dorlelioConverter, "Converting PIIM Composite in Convert2MFImage Context");
				}

				// Get the frame data from the PIIM.
				uint frameData = FrameCompositesTag;
				if(dataObject.HasAttribute(frameData))
				{
					IDataObject[] compositesObject = DAIUtil.GetDataObjectArrayValue(dataObject, frameData);
					// Frame composites are converted in place inside the array; the array
					// attribute itself stays on the parent.
					for(int loop=compositesObject.Length,i=0;i<loop;i++)
					{
						IDataObject sfImageObject = compositesObject[i];
						ConvertSFImage(sfImageObject);
					}
				}
			}
		}

		/// <summary>
		/// Applies the image-level rules to a single frame composite; reference sequence renaming,
		/// VOI window defaults and lookup table conversion are not part of this path.
		/// </summary>
		private void ConvertSFImage(IDataObject dataObjectIn)
		{
			if (LogEvent.dorlelioConverter.isOn)
			{
				Log.LogInfo(LogEvent.dorlelioConverter, "Converting PIIM-compliant-MR-SF-IMAGE to DICOM.");
			}

			ConvertRepeatingGroups(dataObjectIn);
			ConvertDisplayShutter(dataObjectIn);
			ConvertNestedSequenceToComposite(dataObjectIn, ModalityLutTransformSequenceTag, "ModalityGLTrafoSequence");
			ConvertNestedSequenceToComposite(dataObjectIn, SpatialTransformationSequenceTag, "SpatialTransformationSequence");
		}

		/// <summary>
		/// Flattens the display shutter sequence only for the grayscale softcopy presentation state
		/// class, then always converts a top-level plane id to the shutter overlay group.
		/// </summary>
		private void ConvertDisplayShutter(IDataObject dataObjectIn) 
		{
			string strPISOPClassUID = DAIUtil.GetStringValue(dataObjectIn, PiimSopClassUidTag);

			//Only convert display shutter for grayscale softcopy presentation state
			if(string.Compare(strPISOPClassUID,GrayscaleSoftcopyPresentationStateSopClass, false, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				ConvertNestedSequenceToComposite(dataObjectIn, DisplayShutterSequenceTag, "DisplayShutterSequence");
			}

			ConvertPIIMPlaneIdtoDICOMOverlayGroupNr(dataObjectIn);
        }

		/// <summary>
		/// Replaces the plane id with a shutter overlay group number formed by OR-ing it into the
		/// overlay group base. For example, plane 2 gives 0x6002 and plane 3 gives 0x6003. The
		/// plane id is removed before the new value is written. Any failure is logged and rethrown
		/// as a FailException.
		/// </summary>
		private void ConvertPIIMPlaneIdtoDICOMOverlayGroupNr(IDataObject tmpDataObject) 
		{
            if (tmpDataObject.HasAttribute(PlaneIdTag)) 
            {
                try 
                {
                    int overlayPlaneNumber = DAIUtil.GetInt32Value( tmpDataObject, PlaneIdTag);
                    ((IDataObjectWriteAccess)tmpDataObject).RemoveTag( PlaneIdTag );
                    int overlay = OverlayGroupStart | overlayPlaneNumber;

                    DataItemsFactoryUtil.SetIUInt16( (IDataObjectWriteAccess)tmpDataObject, ShutterOverlayGroupTag, (ushort)overlay );
                } 
                catch (Exception e) 
                {
                    string msg = "Error converting PIIM overlay plane id to DICOM shutter overlay group";
                    Log.LogNonRecoverableError( LogEvent.dorlelioConverter, msg, e);
                    throw new FailException(msg,e);
                }
            }
        }

		/// <summary>
		/// Moves the attributes of the first sequence item into the parent object and then removes
		/// the sequence tag. If the tag is absent, it returns without changing anything.
		/// </summary>
		private void ConvertNestedSequenceToComposite(IDataObject tmpDataObject, uint sequenceTag, string sequenceName) 
		{
			if (!tmpDataObject.HasAttribute( sequenceTag ))
			{
				return;
			}

			// A present tag that yields a null array is still removed below without moving
			// anything.
			IDataObject[] tmpSequence = ((IDataObjectReadAccess)tmpDataObject).GetDataObject(sequenceTag);
			if (tmpSequence != null)
			{
				try 
				{
					int count = tmpSequence.Length;
					if (count > 1) 
					{
						// Items after the first are discarded, because each one would write to the
						// same parent tags.
						Log.LogWarning( LogEvent.dorlelioConverter, "The PIIM object contains multiple [" + count + "] nested objects for sequence " + sequenceName + " but only one can be converted" );
					}
					if (count > 0) 
					{
						IDataObject tmpSeqDataObject = tmpSequence[0];
						// The item's own referenced image sequence is dropped before the move so
						// that it does not land on the parent.
						DAIUpdateUtil.RemoveDataAttribute( tmpSeqDataObject, ReferencedImageSequenceTag);
						DAIUpdateUtil.MoveAllAttributes( tmpSeqDataObject, tmpDataObject );
						// The moved attributes may include a plane id, so it is converted on the
						// parent right after the move.
						ConvertPIIMPlaneIdtoDICOMOverlayGroupNr(tmpDataObject);
					}
				}
				catch (Exception e)
				{
					// Failures here, including a FailException from the plane id conversion, only
					// log a warning; the sequence is still removed, and attributes that were
					// already moved stay on the parent.
					Log.LogWarning(LogEvent.dorlelioConverter, "Error converting " + sequenceName + " to DICOM, recovered by removing it", e);
				}
			}
			((IDataObjectWriteAccess) tmpDataObject).RemoveTag(sequenceTag);
		}

		/// <summary>
		/// For pixel data with no window width and no window center, and a MONOCHROME1 or
		/// MONOCHROME2 photometric interpretation, adds a window that covers the full stored range.
		/// For example, 12 stored bits give width 4096 and center 2048. It also marks the VOI LUT
		/// function attribute. An existing width or center leaves the object untouched.
		/// </summary>
		private void AddVOILUTtoImage(IDataObject composite) 
		{
			//- Make sure you copy WindowCenter value into (2625616u)
			//- Make sure you copy WindowWidth value into(2625617u) if present
			//- Make sure to add the attribute(vOILUTFunction) value 15 Present(536940787u)
			if (composite.HasAttribute( PixelDataTag ))
			{
			    double[] winWidth = ((IDataObjectReadAccess)composite).GetDouble(WindowWidthTag);
			    double[] winCenter = ((IDataObjectReadAccess)composite).GetDouble(WindowCenterTag);

				// Both window values must be absent; a composite with only one of them is not
				// filled in.
				if(winWidth == null && winCenter == null)
				{
					string[] photometricInterpret = ((IDataObjectReadAccess)composite).GetString(PhotometricInterpretationTag);
					// The photometric interpretation is compared case-insensitively, and only its
					// first value is used.
					if(photometricInterpret != null && photometricInterpret.Length > 0 &&
					   ( string.Compare(photometricInterpret[0], "MONOCHROME1", true, CultureInfo.InvariantCulture) == 0 || string.Compare(photometricInterpret[0], "MONOCHROME2", true, CultureInfo.InvariantCulture) == 0))
					{
						//Based on the bitsStored(2621697u) calculate the WindowCenter(2625616u) and Window Width(2625617u)
						ushort[] bitsAllocated = ((IDataObjectReadAccess)composite).GetUInt16(BitsStoredTag);
						// A zero or missing stored-bits value stops the calculation and only logs
						// a warning.
						if(bitsAllocated != null && bitsAllocated.Length > 0 && bitsAllocated[0] != 0)
						{
							// The width is 2 raised to the stored bits, and the center is half of
							// that.
							double maxBitStoredValue = System.Math.Pow(2,bitsAllocated[0]);
							double winCenterValue = System.Math.Pow(2,bitsAllocated[0]-1);

							//Add the calculated window value to the PIIM composite
							((IDataObjectWriteAccess)composite).SetDouble(WindowWidthTag, (int)DORLELIOValueRepresentation.FD, 5, new double[]{maxBitStoredValue});
							((IDataObjectWriteAccess)composite).SetDouble(WindowCenterTag, (int)DORLELIOValueRepresentation.FD, 5, new double[]{winCenterValue});

							//Add the vOILUTFunction to the PIIM composite
							((IDataObjectWriteAccess)composite).SetString(VoiLutFunctionTag, (int)DORLELIOValueRepresentation.ST, 3, new string[]{"YES"});
						}
						else
						{
							// Reached both when stored bits are missing and when they are zero.
							Log.LogWarning(LogEvent.dorlelioConverter,"DataObject contains PhotometricInterpretationbut not BitsStored");
						}
					}
				}
			}
			else if(LogEvent.dorlelioConverter.isOn)
			{
				// Objects without pixel data get no window values; the message is only logged when
				// that log event is switched on.
				Log.LogInfo( LogEvent.dorlelioConverter, "Not an image,so skipping addition of VOILUT attributes:DICOM_WINDOW_CENTER and DICOM_WINDOW_WIDTH");
			}
		}



		/// <summary>
		/// Renames an attribute by removing it and writing its value, or an empty attribute, under
		/// newTag. The stored representations are reused, so the type is kept. An absent
		/// originalTag leaves the object unchanged.
		/// </summary>
		private static void ChangeDataAttributeTag(IDataObject dataObject, uint originalTag, uint newTag)
		{
			int dorlelioRepresentation = -1;
			int dicomRepresentation = -1;
			if (dataObject.HasAttribute(originalTag))
			{
				// The representations are read before the removal because they cannot be looked up
				// on the object afterwards.
				IDataAttribute dataAttribute = AttributeInfoUtil.GetStoredVRInformation(dataObject, originalTag, out dorlelioRepresentation, out dicomRepresentation);
				IDataAttributeValue attributeValue = null;
				if(dataAttribute != null)
				{
					attributeValue = dataAttribute.Value;
				} 
				else 
				{
					// If no stored attribute information is returned, the value is read directly
					// from the object instead.
					attributeValue = dataObject.GetAttributeValue(originalTag);
				}

				((IDataObjectWriteAccess)dataObject).RemoveTag(originalTag);

				IDataObjectAttributeModify objectAttributeModify = dataObject as IDataObjectAttributeModify;
				if(objectAttributeModify != null)
				{
					// An attribute without a value is recreated without a value instead of being
					// dropped.
					if(attributeValue == null)
					{
						objectAttributeModify.SetAttributeNoValue(newTag, dorlelioRepresentation, dicomRepresentation);
					} 
					else 
					{
						objectAttributeModify.SetAttributeValue(newTag,
						                                        dorlelioRepresentation,
						                                        dicomRepresentation,
						                                        attributeValue);
					}
				} 
				else 
				{
					// Objects without direct attribute setting get a generic write with the
					// PIIM-DICOM dictionary.
					DataItemsFactoryUtil.SetAttribute((IDataObjectWriteAccess) dataObject, 
					                                  newTag, 
					                                  dorlelioRepresentation,
					                                  dicomRepresentation,
					                                  attributeValue,
					                                  null, piimDicomDictionary);
				}
			}
		}

		#endregion



#region ImplementationOfInterfaces
		/// <summary>
		/// Dictionary In
		/// </summary>
		public virtual IDataDictionary Dictionary
		{
			set
			{
				// Stores the exporter's dictionary; Convert does not read it.
				dataDictOfExporter = value;
			}
		}

		/// <summary>
		/// Dictionary In
		/// </summary>
		protected internal virtual IDataDictionary DictionaryForId
		{
			set
			{
				// Stores the dictionary given for identifiers; Convert does not read it.
				dataDictForId = value;
			}
		}

		/// <summary>
		/// Converter context (Image or Convert2MFImage)
		/// </summary>
		public virtual int ConverterContext
		{
			set
			{
				// Selects the branch taken in ConvertMultiFrameComposite; it must be set before
				// Convert, because the default value 0 may not match either context.
				converterContext = value;
			}
		}
        #endregion
    }
}
