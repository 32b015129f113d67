/*
 * Routes log messages through per-session tables in SessionStore: callers obtain a session ID and
 * table, queue MessageHolder entries under an integer kind key, then flush them to
 * PreDefinedToolkit.Log. Each kind maps to an ArrayList of holders, and flushing a kind removes
 * its key so the same messages are not logged twice. Every method goes through
 * SessionStore.CreateSessionTable, which returns the existing table for a known ID, creates one
 * for a new ID and returns null for a null or empty ID.
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class SessionStoreUtils
    {
        public static Dictionary<int, Object> CreateSessionTable(Object sender, Public.Interfaces.DataAccess.DataObject.IDataObject inParamsData, out string sessionID,
            out bool isSessionIdOwner)
        {
            // The sender's hash code is the default key; when the input carries OPEN_SESSION_ID
            // that value is used instead, and isSessionIdOwner reports which source was taken.
            sessionID = sender.GetHashCode().ToString();
            isSessionIdOwner = true;
            if (inParamsData != null && inParamsData != null && inParamsData.HasAttribute((uint)E.OPEN_SESSION_ID))
            {
                sessionID = Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(inParamsData, (uint)E.OPEN_SESSION_ID);
                isSessionIdOwner = false;
            }
            return SessionStore.Instance.CreateSessionTable(sessionID);
        }

        public static void LogAllMessagesInSessionTableToService(String theSessionID, int status)
        {
            LogMessagesInSessionTableToService(theSessionID);
            // Read-failure messages are flushed only for DATASET_READ_ERROR_STATUS, and only after
            // the success, warning and failure kinds.
            if (status == (int)E.DATASET_READ_ERROR_STATUS)
            {
                LogMessagesInSessionTableToService(theSessionID, (int)E.READ_FAILURE_MESSAGE_INDEX);
            }
        }

        /// <summary>
        /// Flushes the three standard kinds in the order success, warning, failure; read-failure
        /// messages stay queued.
        /// </summary>
        public static void LogMessagesInSessionTableToService(String theSessionID)
        {
            LogMessagesInSessionTableToService(theSessionID, (int)E.SUCCESS_MESSAGE_INDEX);
            LogMessagesInSessionTableToService(theSessionID, (int)E.WARNING_MESSAGE_INDEX);
            LogMessagesInSessionTableToService(theSessionID, (int)E.FAILURE_MESSAGE_INDEX);
        }

        public static void LogMessagesInSessionTableToService(String theSessionID, int theKindOfTypeToLog)
        {
            // Uses the get-or-create call, so flushing an unknown session leaves an empty table
            // behind; a null or empty ID returns here.
            Dictionary<int, Object> sessionTable = SessionStore.Instance.CreateSessionTable(theSessionID);
            if (sessionTable == null)
            {
                return;
            }

            if (!sessionTable.ContainsKey(theKindOfTypeToLog))
            {
                return;
            }
            // Null entries are skipped, and only the IDs and parameter arrays reach the log, not
            // UIMessage or ErrorTags.
            ArrayList messages = sessionTable[theKindOfTypeToLog] as ArrayList;
            if (messages != null)
            {

                foreach (MessageHolder messageHolder in messages)
                {
                    if (messageHolder != null)
                    {
                        PreDefinedToolkit.Log(messageHolder.OriginatorID, messageHolder.EventID, messageHolder.DescriptionParams, messageHolder.ResolutionParams);
                    }
                }

            }
            // With the kind removed, a second flush of it finds no key and returns early.
            sessionTable.Remove(theKindOfTypeToLog);
        }

        public static void AddMessageToSessionTable(String theSessionID, BaseLogEvent theLogEvent, String[] descriptionParams, String[] resolutionParams, String theUIMsg, uint[] theErrorTags, int theKindOfMessage)
        {
            AddMessageToSessionTable(theSessionID, theLogEvent.OriginatorId, theLogEvent.EventId, descriptionParams, resolutionParams, theUIMsg, theErrorTags, theKindOfMessage);
        }

        /// <summary>
        /// Creates the ArrayList for a kind on first use and appends in call order, so flushing
        /// keeps that order. With a null or empty session ID the message is dropped.
        /// </summary>
        public static void AddMessageToSessionTable(String theSessionID, int originatorID, int eventID, String[] descriptionParams, String[] resolutionParams, String theUIMsg, uint[] theErrorTags, int theKindOfMessage)
        {
            Dictionary<int, Object> sessionTable = SessionStore.Instance.CreateSessionTable(theSessionID);
            if (sessionTable != null)
            {
                if (!sessionTable.ContainsKey(theKindOfMessage))
                {
                    sessionTable.Add(theKindOfMessage, new ArrayList());
                }
                ArrayList messages = sessionTable[theKindOfMessage] as ArrayList;
                MessageHolder messageHolder = new MessageHolder(originatorID, eventID, descriptionParams, resolutionParams, theUIMsg, theErrorTags);
                messages.Add(messageHolder);
                sessionTable[theKindOfMessage] = messages;
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the missing parameters, UI text and tags.
        /// </summary>
        public static void AddMessageToSessionTable(String theSessionID, BaseLogEvent theLogEvent, String[] descriptionParams, String[] resolutionParams, int theKindOfMessage)
        {
            AddMessageToSessionTable(theSessionID, theLogEvent, descriptionParams, resolutionParams, null, null, theKindOfMessage);
        }


        public static void AddMessageToSessionTable(String theSessionID, BaseLogEvent theLogEvent, int theKindOfMessage)
        {
            AddMessageToSessionTable(theSessionID, theLogEvent, null, null, null, null, theKindOfMessage);
        }

    }
}
