/*
 * Decodes binary and text DICOM values into .NET numbers. The binary decoders read fixed-size
 * integers from a byte array at a given offset, in little-endian or big-endian order. DecodeFL and
 * DecodeUL reuse DecodeSL, so they share its length check and byte order. The text decoders turn
 * DS and IS bytes into a string through the given unicode codec and then parse it. Every decoder
 * throws FailException on null input.
 */
using System;



using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Base.DataAccess.Streamer;
using Zentevik.EvvaVex.Private.Base.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class DICOMDecodeUtils
    {
        /// <summary>
        /// The length check looks at the whole array, which must hold at least 8 bytes; the bytes
        /// read are offset through offset + 7. This failure, unlike the others here, carries
        /// ErrorCode 2.
        /// </summary>
        public static double DecodeFD(byte[] dicomValue, int offset, bool useBigEndian)
        {
            if (dicomValue == null || dicomValue.Length < 8)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 8 or more.")); 
                FailException e = new FailException(details);
                e.ErrorCode = 2;
                throw e;
            }

            // Builds the 64 raw bits, then reinterprets them as an IEEE double. For example,
            // little-endian bytes 00 00 00 00 00 00 F0 3F give the bit pattern 0x3FF0000000000000,
            // which is 1.0.
            long l;
            if (!useBigEndian)
            {
                l = (((long) dicomValue[offset + 7]) << 56) + (((long) dicomValue[offset + 6]) << 48)
                    + (((long) dicomValue[offset + 5]) << 40) + (((long) dicomValue[offset + 4]) << 32)
                    + (((long) dicomValue[offset + 3]) << 24) + (((long) dicomValue[offset + 2]) << 16)
                    + (((long) dicomValue[offset + 1]) << 8) + (((long) dicomValue[offset]) << 0);
            }
            else
            {
                l = (((long) dicomValue[offset]) << 56) + (((long) dicomValue[offset + 1]) << 48)
                    + (((long) dicomValue[offset + 2]) << 40) + (((long) dicomValue[offset + 3]) << 32)
                    + (((long) dicomValue[offset + 4]) << 24) + (((long) dicomValue[offset + 5]) << 16)
                    + (((long) dicomValue[offset + 6]) << 8) + (((long) dicomValue[offset + 7]) << 0);
            }

            return BitsConverter.LongBitsToDouble(l);
        }

        /// <summary>
        /// Takes its 32 bits from DecodeSL, so the same check and byte order apply, then
        /// reinterprets them as a float.
        /// </summary>
        public static float DecodeFL(byte[] dicomValue, int offset, bool useBigEndian)
        {
            int intBits = DecodeSL(dicomValue, offset, useBigEndian);
            return BitsConverter.IntBitsToFloat(intBits);
        }

        /// <summary>
        /// The bits are kept as they are: bytes FF FF FF FF decode to -1 in DecodeSL and to
        /// 4294967295 here.
        /// </summary>
        public static uint DecodeUL(byte[] dicomValue, int offset, bool useBigEndian)
        {
            return (uint) DecodeSL(dicomValue, offset, useBigEndian);
        }

        /// <summary>
        /// Little-endian bytes 01 00 00 00 give 1, while with useBigEndian the same bytes give
        /// 16777216. A most significant byte of 0x80 or more yields a negative result.
        /// </summary>
        public static int DecodeSL(byte[] dicomValue, int offset, bool useBigEndian)
        {
            if (dicomValue == null || dicomValue.Length < 4)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 4 or more.")); 
                throw new FailException(details);
            }

            int value;
            if (!useBigEndian)
            {
                value = (((int) dicomValue[offset + 3]) << 24) + (((int) dicomValue[offset + 2]) << 16)
                        + (((int) dicomValue[offset + 1]) << 8) + (((int) dicomValue[offset]) << 0);
            }
            else
            {
                value = (((int) dicomValue[offset]) << 24) + (((int) dicomValue[offset + 1]) << 16)
                        + (((int) dicomValue[offset + 2]) << 8) + (((int) dicomValue[offset + 3]) << 0);
            }
            return value;
        }

        public static short DecodeSS(byte[] dicomValue, int offset, bool useBigEndian)
        {
            if (dicomValue == null || dicomValue.Length < 2)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 2 or more.")); 
                throw new FailException(details);
            }

            // The cast keeps the low 16 bits as a signed value, so bytes FF FF give -1, while
            // DecodeUS gives 65535 for the same bytes.
            short value;
            if (!useBigEndian)
            {
                value = (short) ((((int) dicomValue[offset + 1]) << 8) + (((int) dicomValue[offset]) << 0));
            }
            else
            {
                value = (short) ((((int) dicomValue[offset]) << 8) + (((int) dicomValue[offset + 1]) << 0));
            }
            return value;
        }

        /// <summary>
        /// Same byte order rules as DecodeSS, but the result is unsigned, from 0 to 65535.
        /// </summary>
        public static ushort DecodeUS(byte[] dicomValue, int offset, bool useBigEndian)
        {
            if (dicomValue == null || dicomValue.Length < 2)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 2 or more.")); 
                throw new FailException(details);
            }

            ushort value;
            if (!useBigEndian)
            {
                value = (ushort) ((((int) dicomValue[offset + 1]) << 8) + (((int) dicomValue[offset]) << 0));
            }
            else
            {
                value = (ushort) ((((int) dicomValue[offset]) << 8) + (((int) dicomValue[offset + 1]) << 0));
            }
            return value;
        }

        /// <summary>
        /// Only null is rejected, not an empty array. The value is converted to text and parsed as
        /// a double; a parse error is rethrown as FailException naming the cause's type.
        /// </summary>
        public static double DecodeDSIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
            if (dicomValue == null)
            {
                throw new FailException("Nothing to Decode from. Value is null.");
            }
            string str = codec.DicomBytesToString(dicomValue, 0, true, (byte)' ', false, false);

            SimpleStringParser parser = new SimpleStringParser(str);
            
            try
            {
                return parser.GetDouble();
            }
            catch (Exception exception)
            {
                throw new FailException("Error in parsing value as double. Exception : " + exception.GetType().FullName, exception);
            }
        }

        /// <summary>
        /// Returns an int rather than the double DecodeDSIS keeps, and rejects an empty array as
        /// well as null.
        /// </summary>
        public static int DecodeDS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
            if (dicomValue == null || dicomValue.Length < 1)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 1 or more.")); 
                throw new FailException(details);   
            }

            string str = codec.DicomBytesToString(dicomValue, 0, true, (byte)' ', false, false);
            //DS may be floating point (decimal number)
            return Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringOfDoubleToInt(str);

        }

        /// <summary>
        /// IS text is parsed straight to an int with StringToInt; empty arrays are rejected as well
        /// as null.
        /// </summary>
        public static int DecodeIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
            if (dicomValue == null || dicomValue.Length < 1)
            {
                string details = "Nothing to Decode from." + ((dicomValue == null) ? (" Value is null.") :
                    (" Dicom value length is " + dicomValue.Length + ", expected length is 1 or more.")); 
                throw new FailException(details);
            }

            string str = codec.DicomBytesToString(dicomValue, 0, true, (byte)' ', false, false);
            return Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToInt(str);
        }

    }
}
