/*
 * Restores a DICOM data object that was wrapped under a raw SOP class. Convert builds a fresh
 * object from the attributes nested under IMAGE_DATA_V2_PART plus the outer attributes. It puts
 * back the SOP class stored in ORIGINALSOP_CLASS_UID and hands the VAR_DATA_SET and PIXEL_DATA
 * tags to PIIMUtils.ReplaceBulkTag. CanConvert is the gate for that call, and Convert returns
 * exactly one object while altering the input.
 */
#region Imports

using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
#endregion Imports

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>  This is a Raw to Original Sop Converter Implementation for Sop Class UID 
    /// <para>
    /// "1.2.840.10008.5.1.4.1.1.66" (Raw Data Storage) </para>
    /// This converter converts the Raw Data Sop Class back to the Original Sop Class
    /// </summary>
    public class RawToOriginalSOPConverter : IMultipleConversion, IContextData
    {

        #region IMultipleConversion Members
        private IDataObject contextData = null;
        /// <summary>
        /// Broker for the "DICOM" domain, obtained once per converter instance and used to create
        /// the output object.
        /// </summary>
        private Broker contextBroker = Broker.GetBroker("DICOM");
        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {
            if (LogEvent.multipleConversion.isOn)
            {
                Log.LogInfo(LogEvent.multipleConversion,
                    "Converting RawData to Original Sop Class");
            }
            // The result is a new object rather than the input, initialised with Init(null) before
            // any attributes are moved into it.
            IDataObject newDataObjectIn = (IDataObject)contextBroker.CreateInstance("IDataObject");
            newDataObjectIn.Init(null);
            IDataObject rawDataObject = DAIUtil.GetDataObjectValue(dataObjectIn, (uint)E.IMAGE_DATA_V2_PART);
            DAIUpdateUtil.MoveAllAttributes(rawDataObject, newDataObjectIn);
            ((IDataObjectWriteAccess)dataObjectIn).RemoveTag((uint)E.IMAGE_DATA_V2_PART);
            // The nested part tag was removed from the input just before, so this second move
            // brings over only the outer attributes and not the nested object itself; the caller's
            // object is left changed.
            DAIUpdateUtil.MoveAllAttributes(dataObjectIn, newDataObjectIn, false);
            //  Replace the Sop Class UID in Var data set - byte[] with the original Sop Class UID
            //  Remove the Original Sop Class UID field
            String newSopClass = DAIUtil.GetStringValue(newDataObjectIn, (uint)E.ORIGINALSOP_CLASS_UID);
            String currentSopInstance = DAIUtil.GetStringValue(newDataObjectIn, (uint)E.SOP_INSTANCE_UID);
            // Without a stored original SOP class, the instance UID and SOP class stay as moved.
            // Otherwise the last two characters of the instance UID are dropped, e.g. a
            // 10-character value becomes 8; a null or one-character value makes this throw.
            if (!String.IsNullOrEmpty(newSopClass))
            {
                // Removing the Extra '\0' character.
                DAIUtil.SetStringValue(newDataObjectIn, (uint)E.SOP_INSTANCE_UID,
                    currentSopInstance.Substring(0, currentSopInstance.Length - 2));
                // Setting the original Sop Class UID.
                DAIUtil.SetStringValue(newDataObjectIn, (uint)E.SOP_CLASS_UID,
                    newSopClass);
                ((IDataObjectWriteAccess)newDataObjectIn).RemoveTag((uint)E.ORIGINALSOP_CLASS_UID);
            }
            // Runs whether or not the SOP class was restored above.
            PIIMUtils.ReplaceBulkTag(newDataObjectIn, (uint)E.VAR_DATA_SET, (uint)E.PIXEL_DATA);
            return new IDataObject[] { newDataObjectIn };
        }

        /// <summary>
        /// True only when both the SOP class and the original SOP class are non-empty and the SOP
        /// class equals the fixed raw UID under an invariant-culture comparison. An object carrying
        /// an original SOP class under any other current class is refused.
        /// </summary>
        public bool CanConvert(IDataObject dataobjectIn)
        {
            bool returnValue = false;
            String currentSopClass = DAIUtil.GetStringValue(dataobjectIn, (uint)E.SOP_CLASS_UID);
            String newSopClass = DAIUtil.GetStringValue(dataobjectIn, (uint)E.ORIGINALSOP_CLASS_UID);
            if ((!String.IsNullOrEmpty(newSopClass)) &&
                (!String.IsNullOrEmpty(currentSopClass))
                && currentSopClass.Equals("1.2.840.10008.5.1.4.1.1.66", StringComparison.InvariantCulture)
                )
                returnValue = true;

            return returnValue;
        }

        #endregion IMultipleConversion Members

        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }
            set
            {
                contextData = value;
            }
        }
    }
}
