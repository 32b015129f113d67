// Stand-in for the platform's bulk-data helpers: describes which bulk interfaces an object offers.
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public static class BulkDataUtil
    {
        /// <summary>"{I1, I2 ...}": the bulk-data interfaces the object implements.</summary>
        public static string WhatInterfaces(IBulkData bulk)
        {
            StringBuilder text = new StringBuilder("{");
            if (bulk != null)
            {
                foreach (System.Type type in bulk.GetType().GetInterfaces())
                {
                    if (type.Name.StartsWith("IBulkData"))
                        text.Append(text.Length > 1 ? ", " : "").Append(type.Name);
                }
            }
            return text.Append("}").ToString();
        }
    }
}
