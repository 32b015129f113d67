/*
 * Runs a query request on the server side. It builds data queries from the request held by the
 * source connection and evaluates them asynchronously against the target repository. It streams
 * result batches back through the source connection and leaves a 16-bit status in the daemon
 * command's Response. Perform resolves the evaluators, either from the target connection itself or
 * from a QueryController wrapped around it, then calls SendQueryResponse per query, which polls
 * for partial results, optionally filters them and sends them. A cancel flag guarded by findLock
 * is shared between the thread running Perform and any caller of CancelFind; it is checked before
 * each poll and reset when a query's results end.
 */
using System;
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	public class SCPFindDelegate
	{
		/// <summary>
		/// Switched on just before evaluation and off after results are sent, so a cancel request
		/// can be read while results stream.
		/// </summary>
		private IEnableReadNextRequest readForCancelRequest;
		private IDaemonCmd extendedCmd;
        /// <summary>
        /// Holds the source connection cast in the constructor; every later use casts it again to
        /// IQuerySCP, so the object passed in must implement that as well.
        /// </summary>
        private IDataRepositoryConnection sourceConnection = null;
        private IDataRepositoryConnection targetConnection = null;

		/// <summary>
		/// Milliseconds passed to GetTimedOutQueryResult on each poll; the cancel flag is checked
		/// once between polls.
		/// </summary>
		private int timeOut = 1000;
		/// <summary>
		/// Guards cancelFind, which the CancelFind setter writes from another caller while the
		/// result loop reads it.
		/// </summary>
		private object findLock = new object();
		private bool cancelFind;
		private bool suppressMetaAttributesForQuery;


		/// <summary>
		/// Read once per process from the root settings; when true, a cancelled query waits in
		/// SendQueryResponse for up to queryHangupTimeout milliseconds, by default 300000.
		/// </summary>
		private static bool queryHangupTest = Wall.RootGetBoolean("QueryHangupTest", false);

		private static int queryHangupTimeout = Wall.RootGetInt("QueryHangupTimeout", 300000);

		///<summary>
		/// Constructor
		///</summary>
		public SCPFindDelegate(IEnableReadNextRequest cancelRequest, 
			IDaemonCmd newExtendedCmd, 
			IDataSourceConnection newSourceConnection,
			IDataRepositoryConnection newTargetConnection, 
			bool doSuppressMetaAttributesForQuery)
		{
			readForCancelRequest = cancelRequest;
			extendedCmd = newExtendedCmd;
			sourceConnection = (IDataRepositoryConnection)newSourceConnection;
			targetConnection = newTargetConnection;
            suppressMetaAttributesForQuery = doSuppressMetaAttributesForQuery;
		}

		public virtual void Perform()
        {
            // Without a target repository nothing can be evaluated, so the command fails at once
            // with 0xC000 and no request is read.
            if (targetConnection == null)
            {
                extendedCmd.Response = 0xC000;
                return;
            }

            // Stays 0 when no query is produced; otherwise it takes the status of the most recent
            // SendQueryResponse call or of a caught exception.
            ushort serviceStatus = 0;

            try
            {
                if (LogEvent.querySCP.isOn)
                {
                    Log.LogInfo(LogEvent.querySCP, "Fetching the query request");
                }

                IDataQueryExpressionFactory queryExpressionFactory = null;
                IAsynchronousDataQueryEvaluate queryEvaluate = null;
                IDataQueryEvaluate queryEvaluator = null;
                IDataQueryItemsFactory queryItemsFactory = null;
                QueryController queryController = null;
                // The target is used directly only when it implements all three interfaces;
                // otherwise one QueryController initialised with the target supplies the factory,
                // the asynchronous evaluator and the items factory together.
                if ((targetConnection is IGetDataQueryExpressionFactory) &&
                    (targetConnection is IAsynchronousDataQueryEvaluate) &&
                    (targetConnection is IDataQueryItemsFactory))
                {
                    queryExpressionFactory = ((IGetDataQueryExpressionFactory)targetConnection).DataQueryExpressionFactory;
                    queryEvaluate = (IAsynchronousDataQueryEvaluate)targetConnection;
                    queryItemsFactory = (IDataQueryItemsFactory)targetConnection;
                }
                else
                {
                    if (queryController == null)
                    {
                        queryController = new QueryController();
                        queryController.Init(targetConnection);
                    }
                    queryExpressionFactory = ((IGetDataQueryExpressionFactory)queryController).DataQueryExpressionFactory;
                    queryEvaluate = queryController;
                    queryItemsFactory = queryController;
                }

                if (queryExpressionFactory == null)
                {
                    Log.LogNonRecoverableError(LogEvent.querySCP, "Unable to obtain the QueryExpressionFactory from the target repository");
                    throw new FailException("Unable to obtain the  QueryExpressionFactory from the target repository");
                }

                if (queryEvaluate == null)
                {
                    Log.LogNonRecoverableError(LogEvent.querySCP, "Unable to obtain the IAsynchronousDataQueryEvaluate from the target repository");
                    throw new FailException("Unable to obtain the  IAsynchronousDataQueryEvaluate from the target repository");
                }

                // The synchronous evaluator is resolved separately, reusing the controller built
                // above if there is one, so at most one controller is created per call.
                if (targetConnection is IDataQueryEvaluate)
                {
                    queryEvaluator = (IDataQueryEvaluate)targetConnection;
                }
                else
                {
                    if (queryController == null)
                    {
                        queryController = new QueryController();
                        queryController.Init(targetConnection);
                    }
                    queryEvaluator = queryController;
                }

                if (queryEvaluator == null)
                {
                    Log.LogNonRecoverableError(LogEvent.querySCP, "Unable to obtain the IDataQueryEvaluate from the target repository");
                    throw new FailException("Unable to obtain the  IDataQueryEvaluate from the target repository");
                }

                IList expandedValueList = null;
                // The source connection turns the received request into a list of queries;
                // expandedValueList comes back non-null when each query must be run once per value
                // in that list.
                IList dataQueries = ((IQuerySCP)sourceConnection).GetDataQuery(queryExpressionFactory, queryItemsFactory, queryEvaluator, suppressMetaAttributesForQuery, out expandedValueList);

                // A null list means there is nothing to run, so status 0 is reported and any
                // pending cancel is cleared before returning.
                if (dataQueries == null)
                {
                    if (LogEvent.querySCP.isOn) Log.LogInfo(LogEvent.querySCP, "The DataQuery received is null ");
                    extendedCmd.Response = serviceStatus;

                    lock (findLock)
                    {
                        cancelFind = false;
                    }

                    return;
                }

                // Cancel requests become readable only from here, once evaluation is about to
                // start.
                readForCancelRequest.EnableRead(true);

                if (LogEvent.querySCP.isOn)
                {
                    Log.LogInfo(LogEvent.querySCP, "Executing the Query on the target Repository");
                }
                // Check whether multipleValueMatching is needed?
                bool isMultipleValueMatchingNeeded = ((IQuerySCP)sourceConnection).IsMultipleValueMatchingNeeded;
                for (int queryIndex = 0; queryIndex < dataQueries.Count; queryIndex++)
                {
                    IDataQuery query = (IDataQuery)dataQueries[queryIndex];

                    if (expandedValueList == null)
                    {
                        queryEvaluate.StartEvaluate(query);
                        serviceStatus = SendQueryResponse(queryEvaluate, isMultipleValueMatchingNeeded);
                    }
                    else // This is the case where the query contents are distributed across multiple Queries
                    {
                        // Each expanded value becomes a one-element domain, so three values give
                        // three restricted evaluations of the same query, each sending its own
                        // results; status 0xFE00 skips the remaining values and, below, the
                        // remaining queries.
                        for (int queryListValueIndex = 0; queryListValueIndex < expandedValueList.Count; queryListValueIndex++)
                        {
                            IList domain = new ArrayList(1);
                            domain.Add(expandedValueList[queryListValueIndex]);
                            queryEvaluate.StartEvaluateRestrictedDomain(query, domain);
                            serviceStatus = SendQueryResponse(queryEvaluate, isMultipleValueMatchingNeeded);
                            if (serviceStatus == 0xFE00)
                                break;
                        }
                    }

                    if (serviceStatus == 0xFE00)
                        break;
                }
            }
            catch (NotEnoughResourcesException)
            {
                serviceStatus = 0xA700;
            }
            catch (Exception exc)
            {
                Log.LogFailed(LogEvent.querySCP, "Error in executing query " + exc.Message, exc);
                serviceStatus = 0xC000;
            }

            // Written once at the end, so the command carries the status of the last evaluation or
            // of the caught exception.
            extendedCmd.Response = serviceStatus;
            
        }


        /// <summary>
        /// Pulls batches of the evaluation started by the caller until the evaluator reports the
        /// last one and forwards each batch to the source connection. Returns 0 on success, 0xFE00
        /// when cancelled, or 0xC000 when a send fails without a cancel.
        /// </summary>
        private ushort SendQueryResponse(IAsynchronousDataQueryEvaluate queryEvaluate, bool matchMultipleValues)
        {
            ushort serviceStatus = 0;
            IList events = new ArrayList();
            bool isLastEvent = false;

            while (!isLastEvent)
            {
                // The flag is checked before every poll; on cancel the evaluation is stopped and
                // the loop is left without sending further results.
                lock (findLock)
                {
                    if (cancelFind)
                    {
                        if (LogEvent.querySCP.isOn)
                        {
                            Log.LogInfo(LogEvent.querySCP, "FindeDelegate Cancelling Query");
                        }
                        serviceStatus = 0xFE00;
                        queryEvaluate.StopEvaluate();
                        break;
                    }
                }

                if (LogEvent.querySCP.isOn)
                {
                    Log.LogInfo(LogEvent.querySCP, "Getting the Intermediate Results ");
                }
                // Returns true with the final batch, which ends the loop after that batch is
                // handled.
                isLastEvent = queryEvaluate.GetTimedOutQueryResult(timeOut, out events);

                if (events != null)
                {
                    // A result object is dropped as soon as one listed attribute that it carries
                    // fails CheckForMultipleMatch; attributes the object lacks are not checked and
                    // do not cause removal.
                    if (matchMultipleValues)
                    {
                        IList listOfAttributesOnWhichMultipleValueMatchIsRequired = ((IQuerySCP)sourceConnection).AttributesForMultipleValueMatch;
                        uint attrTag = 0;
                        int sizeOfAttributesListOnWhichMultipleValueMatchIsRequired = listOfAttributesOnWhichMultipleValueMatchIsRequired.Count;
                        int sizeOfRes = events.Count;

                        IDataAttribute attribute = null;
                        IDataObject dataObject = null;
                        bool multipleMatch = false;
                        for (int i = 0; i < sizeOfRes; i++)
                        {
                            dataObject = (IDataObject)events[i];
                            for (int j = 0; j < sizeOfAttributesListOnWhichMultipleValueMatchIsRequired; j++)
                            {
                                attribute = (IDataAttribute)listOfAttributesOnWhichMultipleValueMatchIsRequired[j];
                                attrTag = attribute.Tag;
                                if (dataObject.HasAttribute(attrTag))
                                {
                                    multipleMatch = CheckForMultipleMatch(attribute, dataObject);
                                    if (!multipleMatch)
                                    {
                                        events.Remove(dataObject);
                                        // Removing shifts later items down, so both the index and
                                        // the count step back so that the item now at position i
                                        // is visited next.
                                        i--;
                                        sizeOfRes--;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                    // A failed send counts as a cancellation if the flag is already set, otherwise
                    // as a failure; polling still continues until the evaluator reports its last
                    // batch.
                    if (!((IQuerySCP)sourceConnection).SendQueryResponse(events))
                    {
                        lock (findLock)
                        {
                            if (cancelFind)
                            {
                                serviceStatus = 0xFE00;
                            }
                            else
                            {
                                serviceStatus = 0xC000;
                            }
                        }
                    }
                }
            }

            // Monitor.Wait releases findLock while it waits, so CancelFind can still take the lock
            // during the pause.
            if (queryHangupTest)
            {
                lock (findLock)
                {
                    if (cancelFind)
                        Monitor.Wait(findLock, queryHangupTimeout);
                }
            }

            // Cancel reading is switched off and the flag is cleared at the end of every call, so
            // a cancel applies only to the evaluation running when it arrived.
            readForCancelRequest.EnableRead(false);
            lock (findLock)
            {
                cancelFind = false;
            }

            return serviceStatus;
            
        }

		/// <summary>
		/// Lets the command that receives the final Response be replaced after construction.
		/// </summary>
		public virtual IDaemonCmd ExtendedCommand
		{
			set
			{
				extendedCmd = value;
			}
		}
		/// <summary>
		/// Sets the flag under the lock, then asks the source connection to cancel its query; the
		/// result loop sees the flag before its next poll.
		/// </summary>
		public virtual bool CancelFind
		{
			set
			{
				lock(findLock)
				{
					cancelFind = value;
				}
                ((IQuerySCP)sourceConnection).CancelQuery();
			}
		}

        /// <summary>
        /// Returns true only when the object's value for the attribute's tag, taken as a string and
        /// split at commas and spaces, has a piece equal to the string form of the requested value.
        /// For example, a requested "B" matches a stored "A,B C", while a requested "AB" does not.
        /// </summary>
        private bool CheckForMultipleMatch(IDataAttribute attribute, IDataObject dataObject)
        {

            bool matchFound = false;
            IDataAttributeValue dataAttributeValue = attribute.Value;
            bool gotResourceValue = false;
            // The integer that is read is discarded; only the flag this call sets through ref
            // decides below whether the string comparison runs.
            DAIUtil.GetInt32Value(dataObject, attribute.Tag, ref gotResourceValue);

            // A null requested value never matches, so the caller removes any object that carries
            // the attribute.
            if (dataAttributeValue != null)
            {
                if (gotResourceValue)
                {
                    string passedValueString = DAIUtil.GetStringRepresentationOfValue(dataAttributeValue);
                    string dataObjectValueString = DAIUtil.GetStringRepresentationOfValue(dataObject, attribute.Tag);
                    string []splitArray = dataObjectValueString.Split(',',' ');
                    string splitResult = null;
                    for (int k = 0; k < splitArray.Length; k++)
                    {
                        splitResult = splitArray[k];
                        if (passedValueString.Equals(splitResult))
                        {
                            matchFound = true;
                            break;
                        }
                    }
                }
            }
            return matchFound;
        }
	}
}
