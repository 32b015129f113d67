/*
 * Connection to the MPPS file repository that adds remove and update operations on its cache.
 * Remove looks an object up by ROID, deletes it and saves the cache. Update calls Remove first and
 * treats NotPresentException as "nothing to replace". It then stores the given object under the
 * cache root and saves again. Any other failure during an update is logged and rethrown as
 * FailException.
 */
using System;

using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Base.FileRepository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps
{
    public class MppsFileRepositoryConnection : FileDataRepositoryConnection, IMppsUpdate
    {
        public MppsFileRepositoryConnection()
            : base()
        {
            if (LogEvent.mppsRepository.isOn)
            {
                Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsRepository, "MppsFileRepositoryConnection()");
            }
        }

        #region IMppsUpdate Members

        /// <summary>
        /// Exceptions from the lookup or the delete propagate to the caller; Update relies on
        /// NotPresentException reaching it from here.
        /// </summary>
        virtual public void Remove(IPersistentDataObject mppsData)
        {
            string roid = mppsData.ROID;

            IPersistentDataObject mpps = AccessObject(roid);
            DeleteObject(mpps);

            // Saving right after the delete means the persisted cache already lacks the object
            // even if a later store in Update fails.
            SaveCache();

            if (LogEvent.mppsRepository.isOn)
            {
                Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsRepositoryConnection,
                                                           "MPPS Object deleted from cache");
            }
        }

        virtual public void Update(IPersistentDataObject mppsData)
        {
            try
            {
                try
                {
                    // Removing by the incoming object's ROID turns the following store into a
                    // replacement rather than a duplicate.
                    Remove(mppsData);
                }
                catch (NotPresentException e)
                {
                    // a Not present exception when deleting from cache means the object wasn't there to be deleted.
                    // This is not a failure condition for updating.
                    if (LogEvent.mppsRepositoryConnection.isOn)
                    {
                        Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsRepositoryConnection,
                                                                   "MPPS Object not yet in cache", e);
                    }
                }

                IHierarchicalDataObject cacheRoot = Root;
                IPersistentDataObject mpps = null;
                // The stored copy always goes directly under the cache root; the out value is not
                // used further.
                StoreObject(mppsData, cacheRoot, out mpps);
                SaveCache();

                if (LogEvent.mppsRepositoryConnection.isOn)
                {
                    Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsRepositoryConnection,
                                                               "MPPS Object updated in cache");
                }
            }
            catch (System.Exception e)
            {
                // Any failure other than NotPresentException during removal ends here, including
                // failures from the store or save, and is rethrown wrapped with its type name.
                Private.Base.Utilities.Logging.Log.LogUserRecoverableError(LogEvent.mppsRepositoryConnection,
                    "MPPS Object update failed, Caught exception: " + e.GetType().FullName, e);
                throw new FailException("MPPS Object update failed, Caught exception: " + e.GetType().FullName, e);
            }
        }

        #endregion
    }
}
