using System;
using System.Collections;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Connectivity;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Converter that converts a given IDataObject into another IDataObject(in this case returns null).
    /// Description: This is a Convert  for filtering the objects while exporting when select sop class option is enabled
    /// </summary>
    public class ExportFilterConverter : IMultipleConversion, IContextData
    {
        private CompositeFilterHelper filterHelper;
        private String[] criterion;
        private IDataObject configData;

        /// <summary>
        /// This is the Constructor for ExportFilterConvert class.
        /// Description: This is a Default constructor.
        /// </summary>
        public ExportFilterConverter()
        {
            filterHelper = new CompositeFilterHelper ();
        }

        /// <summary>
        /// Volatile method that should return the conversion of IDataObject into IDataObject[]'.
        /// Exceptions: SystemException.
        /// </summary>
        /// <param name="dataObjectIn">Takes the input as IDataObject to be converted</param>
        /// <returns>The converted IDataObject<c>[]</c>.</returns>
        public virtual IDataObject[] Convert (IDataObject dataObjectIn)
        {
            // Each selected SOP class is used as a filter criterion; an object
            // matching one of them is skipped.
        
            if (criterion == null)
            {
                return new IDataObject[] { dataObjectIn };
            }
            System.Collections.IEnumerator enumerator=criterion.GetEnumerator();
            bool match = false;
            while (!match && enumerator.MoveNext())
            {
                // Each criterion is passed to the filter helper as a string. A non-string entry
                // becomes null.
                match = filterHelper.IsMatch(enumerator.Current as String, dataObjectIn);
                if (match) // If its a match. We just skip it 
                {
                    
                    // Skipped objects are recorded against the context before null is returned.
                    // Callers must treat null as a dropped object, not as a failure.
                    PIIMUtils.CacheSkippedSOPs(ContextData, dataObjectIn);
                    return null;
                }
            }
            // An object that no criterion matches passes through unchanged, as a one-element
            // array.
            return new IDataObject[] { dataObjectIn };
        }
        /// <summary>
        /// Method to know if the IDataObject can be converted to IDataObject.
        /// </summary>
        /// <param name="dataObjectIn">input IDataObject.</param>
        /// <returns><b>true</b>, if the IDataObject can be converted to IDataObject;<b>false</b> otherwise.</returns>
        public bool CanConvert (IDataObject dataObjectIn)
        {
            // Every object is accepted here. Filtering happens only inside Convert.
            return true;
        }

        /// <summary>
        /// Get/Set the context data.
        /// </summary>
        public IDataObject ContextData
        {
            get
            {
                return configData;
            }
            set
            {
                configData = value;
                //We are fetching the export options selected by the user and setting the same for filtering the data while export.
                IDataObject options = DAIUtil.GetDataObjectValue(configData, 0x30011078u);
                IDataObject selSopClassObj = DAIUtil.GetDataObjectValue(options, 0x300114E0u);

                if (selSopClassObj != null)
                {
                    criterion = DAIUtil.GetStringArrayValue(selSopClassObj, 0x300114E1u);
                }
            }
        }
    }

}
