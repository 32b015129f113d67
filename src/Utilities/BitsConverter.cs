namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System;

    /// <summary>
    /// Helpers to convert floating-point values to and from their IEEE754 bit patterns,
    /// with an API that mimics the equivalent Java API for the same purpose.
    /// </summary>
    public class BitsConverter
    {
        /// <summary>
        /// The NaN it is used for longs
        /// JDK returns 0x7ff8000000000000L;
        /// </summary>
        public const long LongEquivalentNaN = 9221120237041090560L;

        /// <summary>
        /// The NaN it is used for float
        /// </summary>
        public const int IntEquivalentNaN = 2143289344;

        /// <summary>
        /// Returns the double-precision floating-point number with
        /// the same bit pattern as the given bits. The argument
        /// is considered to be a representation of a
        /// floating-point value according to the IEEE754 floating-point
        /// "double format" bit layout.
        /// </summary>
        /// <param name="bits">bits .</param>
        /// <returns>the double value.</returns>
        public static double LongBitsToDouble(long bits)
        {
            // The masks select the sign bit, the 11 exponent bits (bits 52 to 62), and the 52
            // mantissa bits.
            long sign = ((bits & long.MinValue) != 0) ? -1 : 1;
            long exponent = (bits & 9218868437227405312L) >> 52;
            long mantissa = bits & 4503599627370495L;
            if (exponent == 2047)
            {
                if (mantissa == 0)
                {
                    if (sign == 1)
                    {
                        return double.PositiveInfinity;
                    }
                    else
                    {
                        return double.NegativeInfinity;
                    }
                }
                else
                {
                    return double.NaN;
                }
            }

            if (exponent == 0)
            {
                if (mantissa == 0)
                {
                    // Negative zero decodes to positive zero here, so the sign is lost on this
                    // path.
                    return 0;
                }

                // Subnormal: the value is mantissa × 2^-1074 with no implicit leading 1. For
                // example, mantissa 1 gives the smallest positive double.
                return sign * mantissa * Math.Pow(2, -1074);
            }
            else
            {
                // Normal: the value is (1 + mantissa/2^52) × 2^(exponent-1023). For example,
                // exponent 1023 with mantissa 0 gives 1.0.
                double precision = (mantissa / 4503599627370496.0D);
                return sign * (1 + precision) * Math.Pow(2, exponent - 1023);
            }
        }

        /// <summary>
        /// Returns the representation of the specified floating-point value
        /// according to the IEEE754 double format bit layout.
        /// </summary>
        /// <param name="d">The double value</param>
        /// <returns>The bit pattern of this double</returns>
        public static long DoubleToLongBits(double d)
        {
            if (double.IsNaN(d))
            {
                // All NaN values are mapped to the canonical NaN bit pattern.
                return LongEquivalentNaN;
            }
            else if (d == double.PositiveInfinity)
            {
                return 9218868437227405312L;
            }
            else if (d == double.NegativeInfinity)
            {
                return -4503599627370496L;
            }
            else if (d == 0)
            {
                // Negative zero is only detectable through division, because -0.0 == 0 is true. It
                // maps to the sign bit alone.
                if (1.0D / d == double.NegativeInfinity)
                {
                    return long.MinValue;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                long sign;
                if (d > 0)
                {
                    sign = 0;
                }
                else
                {
                    sign = long.MinValue;
                    d = -d;
                }

                long bits;
                double f = d;
                long exponent = 0; //// 0 to 2046
                // These loops normalize d into [1, 2) while counting the power of two. For
                // example, 6.0 ends as 1.5 with exponent 2, which gives a biased exponent of 1025.
                while (d >= 2)
                {
                    d = d / 2;
                    exponent++;
                }

                while (d < 1)
                {
                    d = d * 2;
                    exponent -= 1;
                }

                exponent += 1023;
                if (exponent < 0)
                {
                    exponent = 0;
                }

                exponent <<= 52;
                // Values at or below 2^-1022 are encoded as subnormals, with the raw mantissa
                // equal to f × 2^1074. The doubling loop scales f one factor of 2 at a time to
                // reach that.
                if (f <= Math.Pow(2, -1022))
                {
                    for (int i = 0; i < 1074; i++)
                    {
                        f = f * 2;
                    }

                    bits = Convert.ToInt64(f);
                }
                else
                {
                    // This drops the implicit leading 1 and keeps 52 fraction bits. For 1.5 that
                    // is 0.5 × 2^52.
                    bits = 4503599627370495L & Convert.ToInt64(d * Math.Pow(2, 52));
                }

                return sign | exponent | bits;
            }
        }

        /// <summary>
        /// Returns the float with the bit pattern given in the integer argument.
        /// </summary>
        /// <param name="bits">int </param>
        /// <returns>float </returns>
        public static float IntBitsToFloat(int bits)
        {
            int sign = ((bits & int.MinValue) != 0) ? -1 : 1;
            int exponent = (bits & 2139095040) >> 23;
            int mantissa = bits & 8388607;
            if (exponent == 255)
            {
                if (mantissa == 0)
                {
                    if (sign == 1)
                    {
                        return float.PositiveInfinity;
                    }
                    else
                    {
                        return float.NegativeInfinity;
                    }
                }
                else
                {
                    return float.NaN;
                }
            }

            if (exponent == 0)
            {
                if (mantissa == 0)
                {
                    // Multiplying -1 by 0f yields -0f, so the sign of zero is kept here, unlike in
                    // the double path.
                    return sign * 0f;
                }

                return (float)(sign * mantissa * Math.Pow(2, -149));
            }
            else
            {
                // Normal floats restore the implicit 24th bit. The value is then mantissa ×
                // 2^(exponent-150), and 150 is the bias 127 plus 23 fraction bits.
                mantissa = mantissa | 8388608;
                return (float)(sign * mantissa * Math.Pow(2, exponent - 150));
            }
        }

        /// <summary>
        /// Returns the bits of the float.
        /// </summary>
        /// <param name="f">float</param>
        /// <returns>bits </returns>
        public static int FloatToIntBits(float f)
        {
            if (float.IsNaN(f))
            {
                // All NaN values are mapped to the canonical NaN bit pattern.
                return IntEquivalentNaN;
            }
            else if (f == float.PositiveInfinity)
            {
                return 2139095040;
            }
            else if (f == float.NegativeInfinity)
            {
                return -8388608;
            }
            else if (f == 0)
            {
                if (1.0F / f == float.NegativeInfinity)
                {
                    return int.MinValue;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                int sign;

                if (f > 0)
                {
                    sign = 0;
                }
                else
                {
                    sign = int.MinValue;
                    f = -f;
                }

                int bits;
                double unnormalized = f;
                int exponent = 0; //// 0 to 254
                while (f >= 2)
                {
                    f = (float)(f / 2);
                    exponent++;
                }

                while (f < 1)
                {
                    f = (float)(f * 2);
                    exponent -= 1;
                }

                exponent += 127;
                if (exponent < 0)
                {
                    exponent = 0;
                }

                exponent <<= 23;
                // Floats at or below 2^-126 use the subnormal encoding, which is f × 2^149.
                if (unnormalized <= Math.Pow(2, -126))
                {
                    unnormalized *= Math.Pow(2, 149);
                    bits = Convert.ToInt32(unnormalized);
                }
                else
                {
                    bits = 8388607 & Convert.ToInt32(f * Math.Pow(2, 23));
                }

                return sign | exponent | bits;
            }
        }
    }
}
