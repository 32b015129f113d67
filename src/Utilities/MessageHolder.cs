/*
 * Carries one pending log message: originator and event IDs, description and resolution
 * parameters, a UI text and error tags. SessionStoreUtils keeps these in per-session ArrayLists
 * and later passes the IDs and parameter arrays to PreDefinedToolkit.Log.
 */
using System;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Holds the Message that has to be passed to the Service which uses StoreUtil in case of Connectivity Import Failures.
    /// </summary>
    public class MessageHolder
    {
        public uint[] ErrorTags;
        public int OriginatorID;
        public int EventID;
        public string UIMessage;
        public string[] DescriptionParams;
        public string[] ResolutionParams;

        /// <summary>
        /// Leaves every field at its default: the arrays and UIMessage null, both IDs zero.
        /// </summary>
        public MessageHolder()
        {
        }

        /// <summary>
        /// Stores the given references as they are, so any arrays passed in stay shared with the
        /// caller.
        /// </summary>
        public MessageHolder(int originatorID, int eventID, string[] descriptionParams, string[] resolutionParams, string uiMessage, uint[] tags)
        {
            OriginatorID = originatorID;
            EventID = eventID;
            DescriptionParams = descriptionParams;
            ResolutionParams = resolutionParams;
            UIMessage = uiMessage;
            ErrorTags = tags;
        }

        /// <summary>
        /// This overloads Object.Equals rather than overriding it, so ArrayList and dictionary
        /// lookups still use reference identity. The array fields are compared with ==, which for
        /// arrays means the same instance: two holders built from separate arrays with equal
        /// contents are unequal, while UIMessage compares by value. A null argument yields false.
        /// </summary>
        public bool Equals(MessageHolder theMessageHolder)
        {
            bool isEqual = false;
            if (theMessageHolder != null)
            {
                if (Object.ReferenceEquals(this, theMessageHolder))
                {
                    isEqual = true;
                }
                else
                {
                    isEqual = this.OriginatorID == theMessageHolder.OriginatorID
                        && this.EventID == theMessageHolder.EventID
                        && this.DescriptionParams == theMessageHolder.DescriptionParams
                        && this.ResolutionParams == theMessageHolder.ResolutionParams
                        && this.UIMessage == theMessageHolder.UIMessage
                        && this.ErrorTags == theMessageHolder.ErrorTags;
                }
            }

            return isEqual;
        }

    }
}
