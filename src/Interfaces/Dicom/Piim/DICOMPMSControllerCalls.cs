/*
 * Lets code that holds only an IDICOMPMSController call data-access operations on it directly.
 * Each extension method casts the controller to the one interface that does the work and passes
 * its arguments and out values through unchanged. All casts go through one private helper, so a
 * call either reaches that interface or throws before anything runs. The methods keep no state and
 * add no call order of their own.
 */
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The work a PIIM connection hands to its controllers, called on the controller as the connection holds it
    /// (an IDICOMPMSController): each call goes to the data-access interface the controller implements for that
    /// work (read/import: IDataAccess, IDataSourceConnection; delete: IDataDelete, IPkgDataDelete; write/export: IDataStore, IDataSinkConnection,
    /// IConverterController; query: IDataQueryEvaluate, IAsynchronousDataQueryEvaluate). A controller without
    /// that interface does not do that work: the call fails.
    /// </summary>
    public static class DICOMPMSControllerCalls
    {
        /// <summary>
        /// Uses the as operator, so a controller that lacks T gives null instead of an
        /// InvalidCastException. The null becomes a FailException naming the controller's runtime
        /// type and the missing interface, for example "Controller X does not implement
        /// IDataDelete". For a null controller, the GetType call in the message throws a
        /// NullReferenceException instead.
        /// </summary>
        private static T As<T>(IDICOMPMSController controller) where T : class
        {
            T work = controller as T;
            // The check comes before any forwarding, so a controller without the interface is
            // never called.
            if (work == null)
                throw new FailException("Controller " + controller.GetType().FullName + " does not implement " + typeof(T).Name);
            return work;
        }

        /// <summary>
        /// The same names as the interface methods let callers write controller.AccessObject(roid)
        /// even though IDICOMPMSController itself declares no such member.
        /// </summary>
        public static IPersistentDataObject AccessObject(this IDICOMPMSController controller, string roid)
        {
            return As<IDataAccess>(controller).AccessObject(roid);
        }

        public static IList AccessObjects(this IDICOMPMSController controller, IList roidCltn)
        {
            return As<IDataAccess>(controller).AccessObjects(roidCltn);
        }

        /// <summary>
        /// The out value is whatever IDataStore assigns; if the cast fails, the FailException
        /// leaves the caller without a value.
        /// </summary>
        public static void StoreObject(this IDICOMPMSController controller, IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            As<IDataStore>(controller).StoreObject(dataObject, parent, out persistentDataObject);
        }

        public static void StoreObjects(this IDICOMPMSController controller, IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
        {
            As<IDataStore>(controller).StoreObjects(dataObjectCltn, parent, out objectCltn);
        }

        /// <summary>
        /// The parent sequence number and transfer control come straight from the source
        /// connection. They have the same form as the pair PushObject takes.
        /// </summary>
        public static IDataObject PullObject(this IDICOMPMSController controller, out int parentSequenceNumber, out int transferControl)
        {
            return As<IDataSourceConnection>(controller).PullObject(out parentSequenceNumber, out transferControl);
        }

        public static IList PullObjects(this IDICOMPMSController controller, out int parentSequenceNumber, out int transferControl)
        {
            return As<IDataSourceConnection>(controller).PullObjects(out parentSequenceNumber, out transferControl);
        }

        public static void PushObject(this IDICOMPMSController controller, IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            As<IDataSinkConnection>(controller).PushObject(dataObject, parentSequenceNumber, transferControl);
        }

        /// <summary>
        /// The bulk variants differ from PushObject and PushObjects only by the IBulkDataCluster,
        /// which is handed on as given.
        /// </summary>
        public static void PushObjectWithBulk(this IDICOMPMSController controller, IDataObject dataObject, int parentSequenceNumber, int transferControl, IBulkDataCluster dataCluster)
        {
            As<IDataSinkConnection>(controller).PushObjectWithBulk(dataObject, parentSequenceNumber, transferControl, dataCluster);
        }

        public static void PushObjects(this IDICOMPMSController controller, IList dataObjects, int parentSequenceNumber, int transferControl)
        {
            As<IDataSinkConnection>(controller).PushObjects(dataObjects, parentSequenceNumber, transferControl);
        }

        public static void PushObjectsWithBulk(this IDICOMPMSController controller, IList dataObjects, int parentSequenceNumber, int transferControl, IBulkDataCluster dataCluster)
        {
            As<IDataSinkConnection>(controller).PushObjectsWithBulk(dataObjects, parentSequenceNumber, transferControl, dataCluster);
        }

        public static IList Evaluate(this IDICOMPMSController controller, IDataQuery query)
        {
            return As<IDataQueryEvaluate>(controller).Evaluate(query);
        }

        /// <summary>
        /// This variant also passes the restricted domain list to the evaluator.
        /// </summary>
        public static IList EvaluateRestrictedDomain(this IDICOMPMSController controller, IDataQuery query, IList restrictedDomain)
        {
            return As<IDataQueryEvaluate>(controller).EvaluateRestrictedDomain(query, restrictedDomain);
        }

        /// <summary>
        /// StartEvaluate, StartEvaluateRestrictedDomain, GetTimedOutQueryResult and StopEvaluate
        /// all need IAsynchronousDataQueryEvaluate. The returned bool and the results since the
        /// previous call come unchanged from that interface.
        /// </summary>
        public static void StartEvaluate(this IDICOMPMSController controller, IDataQuery dataQuery)
        {
            As<IAsynchronousDataQueryEvaluate>(controller).StartEvaluate(dataQuery);
        }

        public static void StartEvaluateRestrictedDomain(this IDICOMPMSController controller, IDataQuery dataQuery, IList domain)
        {
            As<IAsynchronousDataQueryEvaluate>(controller).StartEvaluateRestrictedDomain(dataQuery, domain);
        }

        public static void StopEvaluate(this IDICOMPMSController controller)
        {
            As<IAsynchronousDataQueryEvaluate>(controller).StopEvaluate();
        }

        public static bool GetTimedOutQueryResult(this IDICOMPMSController controller, int milliseconds, out IList resultsSincePreviousCall)
        {
            return As<IAsynchronousDataQueryEvaluate>(controller).GetTimedOutQueryResult(milliseconds, out resultsSincePreviousCall);
        }

        /// <summary>
        /// This needs IConverterController, which is separate from the write interfaces, so a
        /// controller that stores objects can still fail here.
        /// </summary>
        public static void ConversionRequired(this IDICOMPMSController controller, bool isRequired)
        {
            As<IConverterController>(controller).ConversionRequired(isRequired);
        }

        public static void DeleteObject(this IDICOMPMSController controller, IPersistentDataObject dataObject)
        {
            As<IDataDelete>(controller).DeleteObject(dataObject);
        }

        public static void DeleteObjects(this IDICOMPMSController controller, IList dataObjectCltn, out IList deletedObjectCltn)
        {
            As<IDataDelete>(controller).DeleteObjects(dataObjectCltn, out deletedObjectCltn);
        }

        /// <summary>
        /// The by-ROID deletes need IPkgDataDelete, named fully qualified, while the object deletes
        /// need IDataDelete. A controller may therefore support one pair and fail on the other.
        /// </summary>
        public static void DeleteObjectByRoid(this IDICOMPMSController controller, string roid)
        {
            As<Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IPkgDataDelete>(controller).DeleteObjectByRoid(roid);
        }

        public static void DeleteObjectsByRoid(this IDICOMPMSController controller, IList roidCltn, out IList deletedRoidCltn)
        {
            As<Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.IPkgDataDelete>(controller).DeleteObjectsByRoid(roidCltn, out deletedRoidCltn);
        }
    }
}
