using System;
using System.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    /// <summary>
    /// The default compression engine: RLE Lossless (PS3.5 annex G). A frame is split into byte
    /// planes (most significant byte of each sample first), each plane PackBits coded as one
    /// segment behind a 64-byte header of segment offsets. Other transfer syntaxes are refused.
    /// </summary>
    public class CompressDecompressEngine : ICompressEngine, IDecompressEngine
    {
        private const string RLELosslessUID = "1.2.840.10008.1.2.5";

        private int bytesPerSample = 1;
        private int samplesPerPixel = 1;
        private bool planeByPlane;
        private int frameSize;
        private IDataObject optionalParams;

        private static void CheckSyntax(string transferSyntaxUID)
        {
            if (transferSyntaxUID != RLELosslessUID)
            {
                throw new FailException("Compression transfer syntax " + transferSyntaxUID + " is not supported (only RLE Lossless " + RLELosslessUID + ")");
            }
        }

        private static int SamplesOf(string photometricInterpretation)
        {
            string pi = photometricInterpretation == null ? "" : photometricInterpretation.Trim();
            return pi == "RGB" || pi.StartsWith("YBR") ? 3 : 1;
        }

        public virtual string InitCompressorEngine(string transferSyntaxUID, int rows, int columns, int bitsStored, int bitsAllocated, int samplesPerPixel, string photometricInterpretation, short[] planarConfiguration)
        {
            CheckSyntax(transferSyntaxUID);
            this.bytesPerSample = (bitsAllocated + 7) / 8;
            this.samplesPerPixel = samplesPerPixel > 0 ? samplesPerPixel : SamplesOf(photometricInterpretation);
            this.planeByPlane = planarConfiguration != null && planarConfiguration.Length > 0 && planarConfiguration[0] == 1;
            this.frameSize = rows * columns * this.samplesPerPixel * this.bytesPerSample;
            return photometricInterpretation;
        }

        public virtual IDataObject OptionalParams
        {
            set { optionalParams = value; }
        }

        public virtual string InitDecompressorEngine(string transferSyntaxUID, int bitsAllocated, string photometricInterpretation, short planarConfiguration, int frameSize)
        {
            CheckSyntax(transferSyntaxUID);
            this.bytesPerSample = (bitsAllocated + 7) / 8;
            this.samplesPerPixel = SamplesOf(photometricInterpretation);
            this.planeByPlane = planarConfiguration == 1;
            this.frameSize = frameSize;
            return photometricInterpretation;
        }

        public virtual void ReInit()
        {
        }

        /// <summary>
        /// Index in the native frame of byte b (0 = least significant) of sample s of pixel p.
        /// </summary>
        private int NativeIndex(int pixel, int sample, int b, int pixels)
        {
            int sampleIndex = planeByPlane ? sample * pixels + pixel : pixel * samplesPerPixel + sample;
            return sampleIndex * bytesPerSample + b;
        }

        public virtual int Compress(byte[] frame, int frameSize, ref byte[] compressed)
        {
            int segments = samplesPerPixel * bytesPerSample;
            if (segments > 15)
            {
                throw new FailException("RLE allows at most 15 segments, " + segments + " needed");
            }
            int pixels = frameSize / segments;
            MemoryStream output = new MemoryStream();
            output.Write(new byte[64], 0, 64);
            uint[] offsets = new uint[15];
            byte[] plane = new byte[pixels];
            for (int s = 0; s < samplesPerPixel; s++)
            {
                for (int b = bytesPerSample - 1; b >= 0; b--)
                {
                    int segment = s * bytesPerSample + (bytesPerSample - 1 - b);
                    offsets[segment] = (uint)output.Length;
                    for (int p = 0; p < pixels; p++)
                    {
                        plane[p] = frame[NativeIndex(p, s, b, pixels)];
                    }
                    PackBits(plane, output);
                    if ((output.Length & 1) != 0)
                    {
                        output.WriteByte(0);
                    }
                }
            }
            byte[] result = output.ToArray();
            WriteUInt32(result, 0, (uint)segments);
            for (int i = 0; i < 15; i++)
            {
                WriteUInt32(result, 4 + i * 4, offsets[i]);
            }
            compressed = result;
            return result.Length;
        }

        public virtual int Decompress(byte[] fragment, int fragmentLength, ref byte[] frame, int offset)
        {
            int segments = (int)ReadUInt32(fragment, 0);
            if (segments != samplesPerPixel * bytesPerSample)
            {
                // The header is authoritative for the number of byte planes.
                samplesPerPixel = Math.Max(1, segments / bytesPerSample);
            }
            int size = frameSize > 0 ? frameSize - offset : 0;
            int pixels = size / Math.Max(1, segments);
            if (frame == null || frame.Length < offset + pixels * segments)
            {
                Array.Resize(ref frame, offset + pixels * segments);
            }
            byte[] plane = new byte[pixels];
            for (int segment = 0; segment < segments; segment++)
            {
                int start = (int)ReadUInt32(fragment, 4 + segment * 4);
                int end = segment + 1 < segments ? (int)ReadUInt32(fragment, 8 + segment * 4) : fragmentLength;
                UnpackBits(fragment, start, end, plane);
                int s = segment / bytesPerSample;
                int b = bytesPerSample - 1 - segment % bytesPerSample;
                for (int p = 0; p < pixels; p++)
                {
                    frame[offset + NativeIndex(p, s, b, pixels)] = plane[p];
                }
            }
            return pixels * segments;
        }

        /// <summary>
        /// PackBits: runs of 2 to 128 equal bytes as (1 - n, byte), other bytes as literal groups
        /// of up to 128 behind (n - 1).
        /// </summary>
        private static void PackBits(byte[] data, Stream output)
        {
            int i = 0;
            int n = data.Length;
            while (i < n)
            {
                int run = 1;
                while (i + run < n && run < 128 && data[i + run] == data[i])
                {
                    run++;
                }
                if (run >= 2)
                {
                    output.WriteByte((byte)(1 - run));
                    output.WriteByte(data[i]);
                    i += run;
                    continue;
                }
                int literalStart = i;
                int literal = 0;
                while (i < n && literal < 128 && !(i + 1 < n && data[i + 1] == data[i]))
                {
                    i++;
                    literal++;
                }
                if (literal == 0)
                {
                    continue;
                }
                output.WriteByte((byte)(literal - 1));
                output.Write(data, literalStart, literal);
            }
        }

        private static void UnpackBits(byte[] source, int start, int end, byte[] plane)
        {
            int o = 0;
            int i = start;
            while (i < end && o < plane.Length)
            {
                sbyte control = (sbyte)source[i++];
                if (control >= 0)
                {
                    int count = Math.Min(control + 1, plane.Length - o);
                    Array.Copy(source, i, plane, o, Math.Min(count, end - i));
                    i += control + 1;
                    o += count;
                }
                else if (control != -128)
                {
                    int count = Math.Min(1 - control, plane.Length - o);
                    byte value = source[i++];
                    for (int k = 0; k < count; k++)
                    {
                        plane[o++] = value;
                    }
                }
            }
        }

        private static uint ReadUInt32(byte[] data, int index)
        {
            return (uint)(data[index] | data[index + 1] << 8 | data[index + 2] << 16 | data[index + 3] << 24);
        }

        private static void WriteUInt32(byte[] data, int index, uint value)
        {
            data[index] = (byte)value;
            data[index + 1] = (byte)(value >> 8);
            data[index + 2] = (byte)(value >> 16);
            data[index + 3] = (byte)(value >> 24);
        }
    }
}
