// Stand-in for the platform's bulk-data helpers: describes which bulk interfaces an object offers.
using System.Text;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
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
    

        /// <summary>All bytes of the bulk data, through whichever read interface it offers.</summary>
        public static byte[] GetAllBytes(IBulkData bulk)
        {
            if (bulk is IBulkDataMemory) return ((IBulkDataMemory)bulk).BulkDataByReference;
            byte[] all = new byte[bulk.Size];
            if (bulk is IBulkDataRandomAccess) { ((IBulkDataRandomAccess)bulk).GetBulkSegment(0, bulk.Size, ref all, 0); return all; }
            if (bulk is IBulkDataAccess) { ((IBulkDataAccess)bulk).GetBulk(bulk.Size, ref all); return all; }
            if (bulk is IBulkDataStreamAccess)
            {
                bool atEnd = false;
                long read = 0;
                while (!atEnd && read < all.LongLength)
                {
                    long n = ((IBulkDataStreamAccess)bulk).ReadNext(1, all.LongLength - read, ref all, read, out atEnd);
                    if (n <= 0) break;
                    read += n;
                }
                return all;
            }
            throw new System.NotSupportedException("Bulk data " + WhatInterfaces(bulk) + " cannot be read");
        }

        /// <summary>Copies the bulk data into target (sized by the caller with Init(Size)).</summary>
        public static void BulkDataCopyTo(IBulkData source, IBulkDataMemory target)
        {
            byte[] bytes = GetAllBytes(source);
            System.Array.Copy(bytes, target.BulkDataByReference, System.Math.Min(bytes.Length, target.BulkDataByReference.Length));
        }

        /// <summary>Copies the bulk data into target, which must hold its bytes in memory.</summary>
        public static void BulkDataCopyTo(IBulkData source, IBulkData target)
        {
            BulkDataCopyTo(source, (IBulkDataMemory)target);
        }

        /// <summary>Copies the bulk data into target and gives target. The bytes are copied as read (no format is negotiated between the two: this stand-in's bulk data have one format).</summary>
        public static IBulkData BulkDataCopyTo(IBulkData source, IBulkData target, bool useBulkFormatNegotiate)
        {
            BulkDataCopyTo(source, target);
            return target;
        }
    }
}
