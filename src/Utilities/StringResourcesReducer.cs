using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
using System;
using System.Text;
using Zentevik.EvvaVex.Public.Exceptions;
#region C# Compiler directives

// mandatory due to CAVS code scan remediation
// please see CAVS 161 - Exception Representing Caught but Serious Error
// 1. Generic Exceptions should never be thrown or Caught. CAVS rule 1032 & CAVS rule 2240 
#pragma warning disable 2243, 2240

#endregion C# Compiler directives

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public static class StringResourcesReducer
    {
        /// <summary>
        /// Shared buffers are reused across calls, so each method locks its buffer for its whole
        /// use.
        /// </summary>
        static CharBuffer b2c = CharBuffer.Alloc(128);
        static ByteBuffer c2b = ByteBuffer.Alloc(128);
        #region Methods for ReducedResources

        /// <summary>
        /// Each byte becomes the char with the same code, 0 to 255, so no encoding is applied. The
        /// range from offset to offset plus length must lie inside the array.
        /// </summary>
        public static string CreateNewString(byte[] bytes, int offset, int length)
        {
            lock (b2c)
            {
                b2c.Clear();

                int rightmost = offset + length;
                for (int i = offset; i < rightmost; i++)
                {
                    byte ch = bytes[i];
                    b2c.Append((char)ch);
                }

                return b2c.String;
            }
        }

        /// <summary>
        /// Inverse of CreateNewString for chars up to 0xff; any higher char throws FailException,
        /// and bytes already appended are then discarded at the next Clear.
        /// </summary>
        public static byte[] GetBytesFromString(string str)
        {
            int length = str.Length;

            lock (c2b)
            {
                c2b.Clear();

                for (int i = 0; i < length; i++)
                {
                    char val = str[i];
                    if (val > 0xff)
                    {
                        throw new FailException("Character not in 0 - 0xff Range");
                    }
                    c2b.Append((byte)val);
                }
                return c2b.GetBytes();
            }
        }

        #endregion Methods for ReducedResources
    }
}
#region C# Compiler directives

// mandatory due to CAVS code scan remediation
// please see CAVS 161 - Exception Representing Caught but Serious Error
// 1. Generic Exceptions should never be thrown or Caught. CAVS rule 1032 & CAVS rule 2240 
#pragma warning restore 2243, 2240

#endregion C# Compiler directives
