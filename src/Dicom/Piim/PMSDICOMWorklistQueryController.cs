using System;
using System.Collections;

using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	
    /// <summary>
    /// Implementation of the DICOMQueryController for worklist query's
    /// </summary>
    public class PMSDICOMWorklistQueryController : PMSDICOMQueryController
	{
        #region Overridden methods

        /// <summary>
        /// Shortcut some mapping to synchronous, buffered reponses
        /// And do some upfront error checking
        /// </summary>
        protected override IList InitEvaluate(IDataQuery dataQuery, IList domain)
        {
            lock (this)
            {
                // Checked inside the lock, so a rejected query leaves objectType and the map
                // untouched.
                if (dataQuery == null)
                {
                    throw new NotPresentException("Empty Query provided");
                }
                
                objectType = dataQuery.ObjectType;

                // Only FindWorklist queries are accepted, and the name must also be defined in the
                // DORLELIO dictionary.
                if (!objectType.Equals("FindWorklist"))
                {
                    throw new NotPresentException("ObjectType " + objectType + " Unknown in data repository; expected FindWorklist");
                }

                if (dorlelioDictionary == null || !dorlelioDictionary.HasObjectTypeDefinition(objectType))
                {
                    throw new NotPresentException("ObjectType " + objectType + " Unknown in DORLELIODictionary");
                }

                dataQuery.ObjectType = objectType;

                // The map is reset for each query, and null is returned in place of a domain list.
                parentsTodelegatorsMap = new Hashtable();
                return null;
            }
        }
        #endregion
    }
}
