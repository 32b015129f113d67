using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// This class provides a local to each Method Call Table to Store the Information like when the error has occured
    /// error tags, descriptions etc
    /// The Reson for implementing this class is to avoid conflinting values in multiple threads
    /// If it is through a Service then Session ID is used to identify the call to be unique and avoid problems else
    /// it fallbacks to static vars.
    /// </summary>
    public class SessionStore : IDisposable
    {
        /// <summary>
        /// One static lock guards the single shared table for every thread.
        /// </summary>
        static object lockerObject = new object();
        static SessionStore singleInstance = new SessionStore();

        // The Main Dictionary has the Session ID as the main Key. Next there is a Dictionary with Int as the key
        // having the log that has to be displyed.
        Dictionary<string, Dictionary<int, Object>> sessionTable =
            new Dictionary<string, Dictionary<int, object>>(10);
        /// <summary>
        /// Private so the static instance is the only store.
        /// </summary>
        private SessionStore()
        {
        }

        public static SessionStore Instance
        {
            get
            {
                return singleInstance;
            }
        }


        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private bool disposed = false;

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Keys are copied first because removing entries while enumerating the live
                    // key collection would throw.
                    foreach (string sessionId in new List<string>(sessionTable.Keys))
                    {
                        RemoveSessionTable(sessionId);
                    }
                }
            }
            disposed = true;
        }
        #endregion

        /// <summary>
        /// Returns null for a null or empty ID or an unknown session; it never creates a table.
        /// </summary>
        public Dictionary<int, Object> this[String sessionID]
        {
            get
            {
                lock (lockerObject)
                {
                    Dictionary<int, Object> sessionResultTable = null;
                    // Only the outer table is locked; the returned inner dictionary is used by
                    // callers without this lock.
                    if (!String.IsNullOrEmpty(sessionID) && sessionTable.TryGetValue(sessionID, out sessionResultTable))
                    {
                        return sessionResultTable;
                    }
                    return null;
                }

            }
        }

        /// <summary>
        /// Returns the existing table when one is present, so repeated calls with the same ID share
        /// one table. A null or empty ID gives null and stores nothing.
        /// </summary>
        public Dictionary<int, Object> CreateSessionTable(String sessionId)
        {
            lock (lockerObject)
            {
                Dictionary<int, Object> resTable = null;
                if ((!String.IsNullOrEmpty(sessionId)) && (!sessionTable.TryGetValue(sessionId, out resTable)))
                {
                    resTable = new Dictionary<int, object>();
                    sessionTable[sessionId] = resTable;
                }
                return resTable;

            }
        }

        public void RemoveSessionTable(String sessionId)
        {
            lock (lockerObject)
            {
                if (!String.IsNullOrEmpty(sessionId) && sessionTable.ContainsKey(sessionId))
                {
                    sessionTable.Remove(sessionId);
                }
            }
        }
    }
}
