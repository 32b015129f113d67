/*
 * Converts a normalized data object into a list of converted data objects: one image, or every
 * presentation state split from one presentation state. Transform fetches an attribute converter
 * and presentation-state utilities from the same broker and sets up the converter from the
 * processing mode. It converts only the instance returned by GetModifyableDataObject, never the
 * argument directly. The class also passes itself to the splitter as its data object factory,
 * which supplies CreateDataObject.
 */
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class PIIMToDICOMTransform : IPIIMToDICOMTransform, IDataObjectFactory
    {
        public PIIMToDICOMTransform()
        {
        }

        /// <summary>
        /// Returns null for null input, an empty list when the object is neither an Image nor a
        /// PresentationState, and otherwise the converted objects.
        /// </summary>
        public System.Collections.IList Transform(IDataObject theNormalizedDataObject, IDataObject thePresentationStateToApply, PIIM2DICOMProcessingMode theProcessingMode)
        {
            if (theNormalizedDataObject == null)
                return null;
            
            IAttributeConverter Convertor = (IAttributeConverter)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IAttributeConverter");
            TransferSettings Settings = new TransferSettings(theProcessingMode, true);
            // These three flags are set after construction and before Init, so the converter is
            // initialized with them turned off.
            Settings.ApplyPreferredPS = false;
            Settings.SF2MFConversionRequired = false;
            Settings.ROIDOrderSensitiveProcessing = false;
            Convertor.Init((int)theProcessingMode, Settings);

            IPresentationStateUtilities PresentationStateUtilities = (IPresentationStateUtilities)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IPresentationStateUtilities");

            List<IDataObject> ConvertedData = new List<IDataObject>();
            if (theNormalizedDataObject.IsKindOfType("Image"))
            {

                IDataObject ImageDataObject = GetModifyableDataObject(theNormalizedDataObject);

                if ((thePresentationStateToApply != null))
                {
                    Convertor.Convert(ImageDataObject, thePresentationStateToApply);
                }
                else
                {
                    // With no presentation state to apply, the image is passed as both arguments.
                    Convertor.Convert(ImageDataObject, ImageDataObject);
                }

                ConvertedData.Add(ImageDataObject);
            }
            else if (theNormalizedDataObject.IsKindOfType("PresentationState"))
            {
                IDataObject PresentationStateObject = GetModifyableDataObject(theNormalizedDataObject);

                // Passing this as the factory lets the splitter create its parts through
                // CreateDataObject below.
                IList<IDataObject> SplittedPresentationStates = PresentationStateUtilities.SplitPresentationState(PresentationStateObject, this);
                foreach (IDataObject SplittedPresentationState in SplittedPresentationStates)
                {
                    Convertor.ConvertPresentationState(SplittedPresentationState);
                    ConvertedData.Add(SplittedPresentationState);
                }

            }
            return ConvertedData;
        }


        private IDataObject GetModifyableDataObject(IDataObject dataObject)
        {
            if (dataObject == null)
                return null;


            // Storable objects get ForceCopyNow and are returned as the same reference rather than
            // a new object.
            if (dataObject is IStorableObject)
            {
                ((IStorableObject)dataObject).ForceCopyNow();
                return dataObject;
            }
            else
            {
                // Other objects are shallow-copied with the PIIM DICOM dictionary and the
                // "DEFAULT" argument.
                IDataObject copyObject = DataItemsFactoryUtil.ShallowCopyDataObject(dataObject, DAIDictionaryUtil.PIIMDICOMDictionary, "DEFAULT");

                IHierarchicalDataObjectModify hierarchicalObject = copyObject as IHierarchicalDataObjectModify;
                if (hierarchicalObject != null)
                {                    
                    // The copy takes the source's Parent, so it keeps the source's place in the
                    // hierarchy.
                    hierarchicalObject.Parent = ((IHierarchicalDataObject)dataObject).Parent;
                }
                return copyObject;
            }
        }

        public IDataObject CreateDataObject(string type)
        {
            // Uses the DICOM dictionary with "DICOM", unlike the PIIM DICOM dictionary used for
            // copies above.
            return DataItemsFactoryUtil.CreateDataObject(type, DAIDictionaryUtil.DICOMDictionary, "DICOM");
        }
    }
}
