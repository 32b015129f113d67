/*
 * Converts a move request by setting the ApplyPreferredPS tag to "TRUE" on the given data object.
 * The same instance is changed in place and returned.
 */
using System;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    public class MovePlugIn : IConversion
    {
        /// <summary>
        /// Marks the input parameters so that the preferred presentation state is applied
        /// </summary>
        /// <param name="inputDataObject"></param>
        /// <returns></returns>
        public IDataObject Convert(IDataObject inputDataObject)
        {
            DAIUtil.SetStringValue(inputDataObject, (uint)DataAccessTags.ApplyPreferredPS, "TRUE");
            // The info message is logged only when the movePlugin event is switched on.
            if (LogEvent.movePlugin.isOn)
            {
                Log.LogInfo(LogEvent.movePlugin, "ApplyPreferredPS in inparams set to TRUE");
            }
            return inputDataObject;
        }
    }
}
