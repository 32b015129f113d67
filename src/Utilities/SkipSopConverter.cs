#region Imports

using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.Job;
#endregion Imports

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>  This is a Skip Sop Converter Implementation
    /// <para>
    /// It accepts every data object </para>
    /// This converter caches the data object as a skipped Sop in the context data and returns no result
    /// </summary>
    public class SkipSopConverter : IMultipleConversion, IContextData
    {

        #region IMultipleConversion Members
        private IDataObject contextData = null;
        private Broker contextBroker = Broker.GetBroker("DICOM");
        /// <summary>
        /// Returns null rather than an empty array; callers get no converted object for a skipped
        /// input.
        /// </summary>
        public virtual IDataObject[] Convert(IDataObject dataObjectIn)
        {
            if (LogEvent.multipleConversion.isOn)
            {
                Log.LogInfo(LogEvent.multipleConversion,
                    "SkipSopConverter is invoked for " + dataObjectIn.Type);
            }
            // The skipped object is recorded in the context data, which must be set before
            // conversion.
            PIIMUtils.CacheSkippedSOPs(contextData, dataObjectIn);
            return null;
        }

        /// <summary>
        /// Accepts every object, so it matches anything it is asked about.
        /// </summary>
        public bool CanConvert(IDataObject dataObjectIn)
        {
            return true;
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
