// Stand-in for the platform's DICOM UID generator: a new UID under the UUID-derived root 2.25 (PS3.5 B.2).
using System;
using System.Numerics;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class DicomUIDGenerator
    {
        public static string DicomUID
        {
            get
            {
                byte[] bytes = Guid.NewGuid().ToByteArray();
                byte[] unsigned = new byte[bytes.Length + 1];
                Array.Copy(bytes, unsigned, bytes.Length);
                return "2.25." + new BigInteger(unsigned).ToString();
            }
        }
    }
}
