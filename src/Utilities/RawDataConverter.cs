/*
 * Turns one input data object into a single raw-data composite. Convert creates a new object
 * through the DICOM broker and fills it from the input. It then takes over the pixel data,
 * rewrites the SOP class and instance UIDs, and fills in the content date, time and creator
 * version. The ContextData setter supplies the creator version UID and the list of enabled SOP
 * classes, so it must run before CanConvert or Convert. CanConvert accepts an input only when that
 * list holds the class UID that Convert writes and the input has no PixelData attribute.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using System.Collections;

    public class RawDataConverter : IMultipleConversion, IContextData
    {
        /// <summary>
        /// Shared by all instances; it creates both the composite and the empty acquisition context
        /// item.
        /// </summary>
        private static Broker contextBroker = Broker.GetBroker("DICOM");
        private IDataObject contextData;
        private IList supportedSOPs;
        private string creatorVersionUID;

        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {

            if (LogEvent.multipleConversion.isOn)
                Log.LogInfo(LogEvent.multipleConversion, "Converting " + dataObjectIn.Type + " to RawData");

            IDataObject rawData = DataItemsFactoryUtil.CreateDataObject("RawDataComposite", DAIDictionaryUtil.DICOMDictionary, contextBroker);

            DataObjectUtil.FilterObject(rawData, dataObjectIn, false, false, FilterAttribute.imageNotEchoTime, contextBroker, true);

            // Move pixel data to raw data
            DAIUpdateUtil.MoveDataAttribute(DAI.PixelData, dataObjectIn, rawData);

            // Set further parameters of data to raw data object
            DAIUtil.SetDataObjectValue(rawData, DAI.UncompressedImage, dataObjectIn);

            // Makes sure the acquisition context sequence exists, adding one empty item when the
            // input supplied none.
            if (!rawData.HasAttribute(DAI.AcquisitionContextSequence))
            {
                IDataObject acquisitionContextItem = (IDataObject)contextBroker.CreateInstance("IDataObject");
                acquisitionContextItem.Init(null);
                DAIUtil.SetDataObjectArrayValue(rawData, DAI.AcquisitionContextSequence, new IDataObject[1] { acquisitionContextItem });
            }
            
            // This is read after filtering, so it is the class copied from the input. It is saved
            // as the original specialized class before being overwritten below.
            string sopClassUID = DAIUtil.GetStringValue(rawData, DAI.SOPClassUID);

            DAIUtil.SetStringValue(rawData, DAI.OriginalSpecializedSOPClassUID, sopClassUID);

            DAIUtil.SetStringValue(rawData, DAI.SOPClassUID, "1.2.840.10008.5.1.4.1.1.66");

            string sopInstanceUID = DAIUtil.GetStringValue(rawData, DAI.SOPInstanceUID);
            // Appending keeps the new instance UID distinct from the source: for example, 1.2.3
            // becomes 1.2.3.3. A missing UID yields just ".3".
            sopInstanceUID += ".3";

            DAIUtil.SetStringValue(rawData, DAI.SOPInstanceUID, sopInstanceUID);

            // InstanceNumber is added with no value when absent, so the attribute is always
            // present afterwards.
            if (!rawData.HasAttribute(DAI.InstanceNumber))
            {
                ((IDataObjectAttributeModify)rawData).SetAttributeNoValue(DAI.InstanceNumber, VR.CS, VM.ONE);
            }

            SetContentDateAndTime(rawData);

            // Replace bulk data of the object into the SpecificOriginalData attribute
            PIIMUtils.ReplaceBulkTag(rawData, DAI.PixelData, DAI.SpecificOriginalData);

            // The creator version is filled only when the input did not carry one. The value comes
            // from ContextData and is null if ContextData was never set.
            if (!rawData.HasAttribute(DAI.CreatorVersionUID))
            {
                DAIUtil.SetStringValue(rawData, DAI.CreatorVersionUID, creatorVersionUID);
            }

            return new IDataObject[] { rawData };
        }

        /// <summary>
        /// Content date and content time fall back separately, first to the series value and then
        /// to the current clock.
        /// </summary>
        private IDataObject SetContentDateAndTime(IDataObject rawData)
        {
            string contentDate = null;
            string contentTime = null;

            // Check if Content date time is set
            contentDate = DAIUtil.GetStringValue(rawData, DAI.ContentDate);
            contentTime = DAIUtil.GetStringValue(rawData, DAI.ContentTime);

            // Look at Series Date and Time
            if (contentDate == null)
            {
                contentDate = DAIUtil.GetStringValue(rawData, DAI.SeriesDate);
            }
            if (contentTime == null)
            {
                contentTime = DAIUtil.GetStringValue(rawData, DAI.SeriesTime);
            }

            // If none it set use Current date and time
            if (contentDate == null)
            {
                // The first eight characters are taken as the date, and the rest of a second clock
                // reading becomes the time, so the two can come from different moments.
                string date = DateTimeUtil.NowInMilliSeconds();
                contentDate = date.Substring(0, 8);
            }
            if (contentTime == null)
            {
                string time = DateTimeUtil.NowInMilliSeconds();
                contentTime = time.Substring(8);
            }

            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)rawData, DAI.ContentDate, contentDate);
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)rawData, DAI.ContentTime, contentTime);

            return rawData;
        }

        public bool CanConvert(IDataObject dataobjectIn)
        {
            bool retVal = false;
            retVal = (supportedSOPs.Contains("1.2.840.10008.5.1.4.1.1.66") && !dataobjectIn.HasAttribute(DAI.PixelData));
            return retVal;
        }

        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }
            set
            {
                contextData = value;
                creatorVersionUID = DAIUtil.GetStringValue(contextData, DAI.ImplementationClassUID);
                // Each assignment replaces the SOP list that CanConvert checks.
                this.supportedSOPs = ((IDataObjectReadAccess)contextData).GetString(DAI.DORLELIO_ConversionEnabledFor);
            }
        }
    }


}
