using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query; 
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Types;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// This class is derived from the DORLELIO DICOM Data Repository Connection class and implements 
    /// the connection with the peer entity,  in this case the Media Store Dicom interface and it is derived
    /// from the DICOMDataRepositoryConnection 
    /// </summary>
	/// <remarks>
	/// A description of the aggregations can be found in the DICOMDataRepositoryConnection design document
	/// </remarks>
    public class PMSDICOMVirtualRepositoryConnection : PMSDICOMMediaDataRepositoryConnection,IMediaFullEvent
	{        
	    #region IMediaFullEvent Members

	    /// <summary>
	    /// Subscriptions are forwarded to the native connection; when it does not raise MediaFull,
	    /// handlers are silently not registered.
	    /// </summary>
	    public event MediaFullEventHandler MediaFull
	    {
	        add
	        {
                IMediaFullEvent mediafull;
	        	// Add and remove each resolve the native connection again, so removal works only
	        	// when the same connection still raises the event.
	        	mediafull = nativeConnection as IMediaFullEvent;
                if (mediafull != null)
	            {
                    mediafull.MediaFull += value;
	            }
	        }
	        remove
	        {
                IMediaFullEvent mediafull;
	        	mediafull = nativeConnection as IMediaFullEvent;
                if (mediafull != null)
	            {
                    mediafull.MediaFull -= value;
                }
	        }
	    }
        
        #endregion


        #region IInParamsData Members

        /// <summary>
        /// Set the InParamsData
        /// </summary> 
        public override IDataObject InParamsData
        {
            set
            {
                // The base is updated first; the native connection gets the same object only when
                // it accepts input parameters.
                base.InParamsData = value;

                IInParamsConfiguration inConfig;
                inConfig = nativeConnection as IInParamsConfiguration;
                if (inConfig != null)
                {
                    inConfig.InParamsData = value;
                }
            }
        }
 
        /// <summary>
        /// Gets the patient information
        /// </summary>
        public void GetPatientInformation(out List<string[]> patientDetails, out bool splitPatient, bool lastMedia)
        {
            ((DICOMVRConnection)this.nativeConnection).GetPatientInformation(out patientDetails, out splitPatient, lastMedia);
        }
        #endregion
    }
}
