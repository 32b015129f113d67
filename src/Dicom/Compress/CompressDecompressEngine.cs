/*
 * Turns raw little-endian frames into encapsulated pixel data and back. RLE Lossless is encoded
 * and decoded by the PackBits routines here. Every other syntax must be an encapsulated one that
 * GDCM knows, and is converted through a gdcm.Image. Both init methods fill one shared set of
 * fields, and Compress and Decompress read those fields, so an instance serves one direction and
 * one syntax from its last init call. On decompression, fragments collect in a pending buffer: an
 * RLE frame is decoded on every call, a JPEG-family frame only once the collected bytes end with
 * an end-of-image marker, and the buffer is emptied after each decoded frame or by ReInit.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress
{
    using System;
    using System.IO;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Compresses and decompresses pixel data frames. RLE Lossless (1.2.840.10008.1.2.5) is done
    /// here; the JPEG, JPEG-LS and JPEG 2000 syntaxes are handed to the GDCM library (Debian
    /// package libgdcm-cil). Frames are little endian, pixel interleaved unless the planar
    /// configuration says otherwise.
    /// </summary>
    public class CompressDecompressEngine : ICompressEngine, IDecompressEngine
    {
        private const string RLEUID = "1.2.840.10008.1.2.5";
        /// <summary>
        /// Key looked up in OptionalParams; its first Int16 value, when positive, becomes the JPEG
        /// 2000 rate in GdcmCompress.
        /// </summary>
        private const uint CompressionRatioTag = 0x30011205;

        private string transferSyntaxUID;
        private int rows;
        private int cols;
        private int bitsStored;
        private int bitsAllocated;
        /// <summary>
        /// The decompressor init does not set this; RLEDecode derives it from the segment count
        /// before placing bytes.
        /// </summary>
        private int samplesPerPixel = 1;
        private string photometricInterpretation;
        private int planarConfiguration;
        /// <summary>
        /// Set from the geometry by the compressor init and given by the caller to the decompressor
        /// init; RLEDecode sizes its output frame from it.
        /// </summary>
        private int frameSize;
        private IDataObject optionalParams;

        // fragments of the frame being decompressed, until the frame is complete
        private MemoryStream pending = new MemoryStream();

        #region ICompressEngine

        public virtual string InitCompressorEngine(string transferSyntaxUID, int rows, int cols, int pixelDepth, int bitsAllocated,
                                                   int samplesPerPixel, string colorInterpretation, short[] planarConfiguration)
        {
            this.transferSyntaxUID = transferSyntaxUID;
            this.rows = rows;
            this.cols = cols;
            this.bitsStored = pixelDepth;
            this.bitsAllocated = bitsAllocated;
            this.samplesPerPixel = samplesPerPixel;
            this.photometricInterpretation = colorInterpretation;
            // Only the first value counts; a null or empty array means pixel interleaved (0).
            this.planarConfiguration = (planarConfiguration != null && planarConfiguration.Length > 0) ? planarConfiguration[0] : 0;
            // Example: 512 x 512 pixels, 3 samples and 12 bits allocated give 512 * 512 * 3 * ((12
            // + 7) / 8) = 1572864 bytes.
            this.frameSize = rows * cols * samplesPerPixel * ((bitsAllocated + 7) / 8);
            // Non-RLE syntaxes are checked here, so a syntax GDCM cannot encapsulate fails at init
            // rather than at the first frame.
            if (transferSyntaxUID != RLEUID)
            {
                CheckGdcmSyntax(transferSyntaxUID);
                // JPEG baseline/extended stores colour as YCbCr
                if (samplesPerPixel == 3 && IsLossyJPEG(transferSyntaxUID) && colorInterpretation == "RGB")
                    return "YBR_FULL_422";
            }
            // Null for RLE and for every case not mapped above.
            return null;
        }

        /// <summary>
        /// The reference in compressed is replaced by a new array sized to the result, whatever the
        /// caller passed in.
        /// </summary>
        public virtual int Compress(byte[] data, int length, ref byte[] compressed)
        {
            if (transferSyntaxUID == RLEUID)
                compressed = RLEEncode(data, length);
            else
                compressed = GdcmCompress(data, length);
            return compressed.Length;
        }

        public virtual IDataObject OptionalParams
        {
            get { return optionalParams; }
            set { optionalParams = value; }
        }

        #endregion

        #region IDecompressEngine

        /// <summary>
        /// Rows, columns and samples per pixel are not given here: RLEDecode takes the sample count
        /// from its header and GdcmDecompress takes the geometry from the code stream.
        /// </summary>
        public virtual string InitDecompressorEngine(string transferSyntaxUID, int bitsAllocated, string imageInterpretation,
                                                     short planarConfiguration, int frameSize)
        {
            this.transferSyntaxUID = transferSyntaxUID;
            this.bitsAllocated = bitsAllocated;
            this.photometricInterpretation = imageInterpretation;
            this.planarConfiguration = planarConfiguration;
            this.frameSize = frameSize;
            // Drops bytes left from an earlier, unfinished frame.
            ReInit();
            if (transferSyntaxUID == RLEUID)
                return null;
            CheckGdcmSyntax(transferSyntaxUID);
            if (imageInterpretation != null)
            {
                string pi = imageInterpretation.Trim();
                // GDCM delivers sub-sampled YCbCr at full resolution and JPEG 2000 colour as RGB
                if (IsLossyJPEG(transferSyntaxUID) && (pi == "YBR_FULL_422" || pi == "YBR_PARTIAL_422" || pi == "YBR_PARTIAL_420"))
                    return "YBR_FULL";
                // Applies to any syntax that passed CheckGdcmSyntax, not only JPEG 2000.
                if (pi == "YBR_ICT" || pi == "YBR_RCT")
                    return "RGB";
            }
            return null;
        }

        /// <summary>
        /// Returns 0 while the frame is still incomplete, so the caller keeps passing fragments
        /// with the same offset.
        /// </summary>
        public virtual int Decompress(byte[] fragment, int length, ref byte[] frame, int offset)
        {
            pending.Write(fragment, 0, length);
            byte[] frameBytes;
            if (transferSyntaxUID == RLEUID)
            {
                // RLE: exactly one fragment per frame
                frameBytes = RLEDecode(pending.ToArray(), (int)pending.Length);
            }
            else
            {
                // A JPEG-family frame may span several fragments; it is decoded only when the
                // collected bytes end with the end-of-image marker.
                if (!EndsWithEndOfImage())
                    return 0;
                frameBytes = GdcmDecompress(pending.ToArray());
            }
            pending.SetLength(0);
            // Decoded bytes beyond the frame's room are dropped. Example: frame.Length 1000,
            // offset 600 and 500 decoded bytes copy 400.
            int count = Math.Min(frameBytes.Length, frame.Length - offset);
            Array.Copy(frameBytes, 0, frame, offset, count);
            return count;
        }

        #endregion

        public virtual void ReInit()
        {
            // SetLength(0) keeps the buffer's capacity for the next frame.
            pending.SetLength(0);
        }

        #region RLE (DICOM PS3.5 annex G)

        private int BytesPerSample
        {
            get { return (bitsAllocated + 7) / 8; }
        }

        /// <summary>
        /// Writes one segment per byte of each sample: sample by sample, most significant byte
        /// first. Example: 16-bit RGB gives 3 * 2 = 6 segments. Each row is packed separately, so
        /// no run crosses a row end.
        /// </summary>
        private byte[] RLEEncode(byte[] data, int length)
        {
            int bps = BytesPerSample;
            int segments = samplesPerPixel * bps;
            int pixels = rows * cols;
            // The 64-byte header holds 16 little-endian uint32 values, the count and 15 offsets,
            // so more than 15 segments cannot be described.
            if (segments > 15 || length < pixels * segments)
                throw new FailException("RLE: cannot encode " + segments + " segments from " + length + " bytes");
            MemoryStream output = new MemoryStream();
            // Header placeholder, filled in once all segment offsets are known.
            output.Write(new byte[64], 0, 64);
            int[] offsets = new int[segments];
            byte[] row = new byte[cols];
            for (int s = 0; s < samplesPerPixel; s++)
            {
                for (int b = 0; b < bps; b++)
                {
                    // Offsets count from the start of the header, so the first segment starts at
                    // 64.
                    offsets[s * bps + b] = (int)output.Position;
                    int byteInSample = bps - 1 - b;   // most significant byte first
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                            row[c] = data[SampleByteIndex(r * cols + c, s, byteInSample, pixels, bps)];
                        PackBits(row, output);
                    }
                    // Each segment is padded to an even length, so every following offset is even.
                    if ((output.Position & 1) != 0)
                        output.WriteByte(0);
                }
            }
            byte[] result = output.ToArray();
            // The header is written into the copied array, since the offsets are known only after
            // all segments are written.
            WriteUInt32(result, 0, (uint)segments);
            for (int i = 0; i < segments; i++)
                WriteUInt32(result, 4 + 4 * i, (uint)offsets[i]);
            return result;
        }

        private byte[] RLEDecode(byte[] data, int length)
        {
            // Segment count from the header. It must be a whole multiple of the bytes per sample
            // and at most 15; bitsAllocated 0 gives bps 0 and is rejected.
            int segments = (int)ReadUInt32(data, 0);
            int bps = BytesPerSample;
            int samples = bps > 0 ? segments / bps : 0;
            if (segments < 1 || segments > 15 || samples * bps != segments)
                throw new FailException("RLE: bad segment count " + segments);
            // SampleByteIndex reads samplesPerPixel, so it is set before any byte is placed.
            samplesPerPixel = samples;
            // Example: frameSize 786432 with 3 segments gives 262144 pixels per segment.
            int pixels = frameSize / segments;
            byte[] frame = new byte[frameSize];
            byte[] plane = new byte[pixels];
            for (int i = 0; i < segments; i++)
            {
                int start = (int)ReadUInt32(data, 4 + 4 * i);
                // A segment runs to the next offset; the last one runs to the end of the data.
                int end = (i + 1 < segments) ? (int)ReadUInt32(data, 8 + 4 * i) : length;
                UnpackBits(data, start, Math.Min(end, length), plane);
                int s = i / bps;
                // Segment 0 of a sample holds the most significant byte, stored at the highest
                // address. Example, bps 2: segment 0 goes to byte 1, segment 1 to byte 0.
                int byteInSample = bps - 1 - (i % bps);
                for (int p = 0; p < pixels; p++)
                    frame[SampleByteIndex(p, s, byteInSample, pixels, bps)] = plane[p];
            }
            return frame;
        }

        /// <summary>
        /// Byte address of one sample byte. Example: 3 samples, bps 1, pixel 10, sample 2:
        /// interleaved gives (10 * 3 + 2) = 32; planar with 100 pixels gives (2 * 100 + 10) = 210.
        /// </summary>
        private int SampleByteIndex(int pixel, int sample, int byteInSample, int pixels, int bps)
        {
            if (planarConfiguration == 1)
                return (sample * pixels + pixel) * bps + byteInSample;
            return (pixel * samplesPerPixel + sample) * bps + byteInSample;
        }

        /// <summary>
        /// A run of 2 to 128 equal bytes is written as 257 - run followed by the byte. Example:
        /// five 7s give 252 (-4 as sbyte) and 7. Up to 128 other bytes are written as count - 1
        /// followed by the bytes.
        /// </summary>
        private static void PackBits(byte[] row, Stream output)
        {
            int n = row.Length;
            int i = 0;
            while (i < n)
            {
                int run = 1;
                while (i + run < n && run < 128 && row[i + run] == row[i])
                    run++;
                if (run >= 2)
                {
                    output.WriteByte((byte)(257 - run));
                    output.WriteByte(row[i]);
                    i += run;
                    continue;
                }
                int start = i;
                int literal = 0;
                // A literal stops before a byte that starts a pair, so that pair is coded as a run
                // on the next pass.
                while (i < n && literal < 128 && !(i + 1 < n && row[i + 1] == row[i]))
                {
                    i++;
                    literal++;
                }
                if (literal == 0)
                    continue;
                output.WriteByte((byte)(literal - 1));
                output.Write(row, start, literal);
            }
        }

        private static void UnpackBits(byte[] data, int pos, int end, byte[] plane)
        {
            int o = 0;
            while (pos < end && o < plane.Length)
            {
                // As sbyte: 0 to 127 copies the next n + 1 bytes, -1 to -127 repeats the next byte
                // 1 - n times, and -128 is skipped.
                int n = (sbyte)data[pos++];
                if (n >= 0)
                {
                    // Copies are capped at the data end and at the plane size, so a damaged
                    // segment cannot overrun either array.
                    int count = Math.Min(n + 1, Math.Min(end - pos, plane.Length - o));
                    Array.Copy(data, pos, plane, o, count);
                    pos += n + 1;
                    o += count;
                }
                else if (n != -128 && pos < end)
                {
                    byte value = data[pos++];
                    for (int k = 0; k < 1 - n && o < plane.Length; k++)
                        plane[o++] = value;
                }
            }
        }

        /// <summary>
        /// Little-endian order, as in the RLE header.
        /// </summary>
        private static uint ReadUInt32(byte[] data, int pos)
        {
            return (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
        }

        private static void WriteUInt32(byte[] data, int pos, uint value)
        {
            data[pos] = (byte)value;
            data[pos + 1] = (byte)(value >> 8);
            data[pos + 2] = (byte)(value >> 16);
            data[pos + 3] = (byte)(value >> 24);
        }

        #endregion

        #region JPEG family through GDCM

        /// <summary>
        /// The two syntaxes this code treats as lossy JPEG, used for the colour mappings in both
        /// init methods.
        /// </summary>
        private static bool IsLossyJPEG(string uid)
        {
            return uid == "1.2.840.10008.1.2.4.50" || uid == "1.2.840.10008.1.2.4.51";
        }

        private static gdcm.TransferSyntax.TSType CheckGdcmSyntax(string uid)
        {
            gdcm.TransferSyntax.TSType type = gdcm.TransferSyntax.GetTSType(uid);
            // TS_END means GDCM does not know the UID; a syntax that is not encapsulated has no
            // compressed form to convert.
            if (type == gdcm.TransferSyntax.TSType.TS_END || !new gdcm.TransferSyntax(type).IsEncapsulated())
                throw new FailException("No codec for transfer syntax " + uid);
            return type;
        }

        /// <summary>The data of a JPEG / JPEG 2000 code stream ends with FFD9, maybe followed by a pad byte.</summary>
        private bool EndsWithEndOfImage()
        {
            // GetBuffer gives the internal array without copying; it can be longer than Length, so
            // only Length bytes count.
            byte[] buffer = pending.GetBuffer();
            int n = (int)pending.Length;
            // One trailing zero pad byte is ignored; the n > 2 guard keeps a lone marker intact.
            if (n > 2 && buffer[n - 1] == 0)
                n--;
            return n >= 2 && buffer[n - 2] == 0xFF && buffer[n - 1] == 0xD9;
        }

        /// <summary>
        /// Reads rows, columns, components and precision from the start-of-frame marker (JPEG,
        /// JPEG-LS) or the SIZ marker (JPEG 2000) of the code stream.
        /// </summary>
        private static bool ReadStreamHeader(byte[] data, out int rows, out int cols, out int components, out int precision, out int signed)
        {
            rows = cols = components = precision = signed = 0;
            for (int i = 0; i + 12 < data.Length; i++)
            {
                if (data[i] != 0xFF)
                    continue;
                int m = data[i + 1];
                // Start-of-frame markers C0 to CF, except C4, C8 and CC, which are not frames,
                // plus F7, the JPEG-LS start of frame. The precision, height, width and component
                // count follow the two-byte segment length.
                if ((m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) || m == 0xF7)
                {
                    precision = data[i + 4];
                    rows = (data[i + 5] << 8) | data[i + 6];
                    cols = (data[i + 7] << 8) | data[i + 8];
                    components = data[i + 9];
                    return true;
                }
                // JPEG 2000 SIZ: the image size minus the image offset gives the geometry. The
                // first component's Ssiz byte gives the precision (low 7 bits + 1) and the sign
                // (top bit).
                if (m == 0x51 && i + 42 < data.Length)
                {
                    int x = (data[i + 6] << 24) | (data[i + 7] << 16) | (data[i + 8] << 8) | data[i + 9];
                    int y = (data[i + 10] << 24) | (data[i + 11] << 16) | (data[i + 12] << 8) | data[i + 13];
                    int xo = (data[i + 14] << 24) | (data[i + 15] << 16) | (data[i + 16] << 8) | data[i + 17];
                    int yo = (data[i + 18] << 24) | (data[i + 19] << 16) | (data[i + 20] << 8) | data[i + 21];
                    cols = x - xo;
                    rows = y - yo;
                    components = (data[i + 38] << 8) | data[i + 39];
                    precision = (data[i + 40] & 0x7F) + 1;
                    signed = (data[i + 40] & 0x80) != 0 ? 1 : 0;
                    return true;
                }
            }
            return false;
        }

        private gdcm.Image NewImage(int columns, int lines, int samples, int allocated, int stored, int pixelRepresentation, string pi, gdcm.TransferSyntax.TSType syntax)
        {
            gdcm.Image image = new gdcm.Image();
            image.SetNumberOfDimensions(2);
            image.SetDimension(0, (uint)columns);
            image.SetDimension(1, (uint)lines);
            // The high bit is stored - 1, so samples are taken as right-aligned in their allocated
            // bits.
            image.SetPixelFormat(new gdcm.PixelFormat((ushort)samples, (ushort)allocated, (ushort)stored, (ushort)(stored - 1), (ushort)pixelRepresentation));
            gdcm.PhotometricInterpretation.PIType piType = gdcm.PhotometricInterpretation.GetPIType(pi == null ? "" : pi.Trim());
            // An unknown or empty interpretation falls back to MONOCHROME2 for one sample and RGB
            // otherwise.
            if (piType == gdcm.PhotometricInterpretation.PIType.UNKNOWN || piType == gdcm.PhotometricInterpretation.PIType.PI_END)
                piType = samples == 1 ? gdcm.PhotometricInterpretation.PIType.MONOCHROME2 : gdcm.PhotometricInterpretation.PIType.RGB;
            image.SetPhotometricInterpretation(new gdcm.PhotometricInterpretation(piType));
            image.SetPlanarConfiguration((uint)(samples > 1 ? planarConfiguration : 0));
            image.SetTransferSyntax(new gdcm.TransferSyntax(syntax));
            return image;
        }

        private byte[] GdcmDecompress(byte[] codeStream)
        {
            gdcm.TransferSyntax.TSType syntax = CheckGdcmSyntax(transferSyntaxUID);
            int lines, columns, components, precision, signed;
            if (!ReadStreamHeader(codeStream, out lines, out columns, out components, out precision, out signed))
                throw new FailException("Compressed frame has no image header (" + transferSyntaxUID + ")");
            // Allocated bits are rounded up from the precision. Example: 12-bit precision gives
            // 16, 8-bit gives 8.
            int allocated = precision > 8 ? 16 : 8;
            gdcm.Image image = NewImage(columns, lines, components, allocated, precision, signed, photometricInterpretation, syntax);
            gdcm.SmartPtrFrag fragments = gdcm.SequenceOfFragments.New();
            gdcm.Fragment fragment = new gdcm.Fragment();
            // The whole code stream becomes one fragment of an undefined-length pixel data element
            // (7FE0,0010), the form GDCM decodes from.
            fragment.SetByteValue(codeStream, new gdcm.VL((uint)codeStream.Length));
            fragments.AddFragment(fragment);
            gdcm.DataElement pixelData = new gdcm.DataElement(new gdcm.Tag(0x7fe0, 0x0010));
            pixelData.SetValue(fragments.__ref__());
            pixelData.SetVLToUndefined();
            image.SetDataElement(pixelData);
            // GetBuffer decodes the fragment into a buffer sized by GetBufferLength.
            byte[] result = new byte[image.GetBufferLength()];
            bool ok = image.GetBuffer(result);
            image.Dispose();
            if (!ok)
                throw new FailException("Decompression failed for transfer syntax " + transferSyntaxUID);
            return result;
        }

        private byte[] GdcmCompress(byte[] data, int length)
        {
            gdcm.TransferSyntax.TSType syntax = CheckGdcmSyntax(transferSyntaxUID);
            // A zero bits-stored value falls back to bits allocated; pixel representation 0 marks
            // samples as unsigned.
            int stored = bitsStored > 0 ? bitsStored : bitsAllocated;
            gdcm.Image image = NewImage(cols, rows, samplesPerPixel, bitsAllocated, stored, 0, photometricInterpretation,
                                        gdcm.TransferSyntax.TSType.ExplicitVRLittleEndian);
            gdcm.DataElement pixelData = new gdcm.DataElement(new gdcm.Tag(0x7fe0, 0x0010));
            byte[] frame = data;
            // When data is longer than length, the frame is copied, so the element holds exactly
            // length bytes.
            if (data.Length != length)
            {
                frame = new byte[length];
                Array.Copy(data, frame, length);
            }
            pixelData.SetByteValue(frame, new gdcm.VL((uint)length));
            image.SetDataElement(pixelData);

            gdcm.ImageChangeTransferSyntax change = new gdcm.ImageChangeTransferSyntax();
            change.SetTransferSyntax(new gdcm.TransferSyntax(syntax));
            gdcm.JPEG2000Codec j2k = null;
            // A user codec with a rate is set only for JPEG 2000 with a positive ratio; otherwise
            // GDCM uses its default codec.
            if (syntax == gdcm.TransferSyntax.TSType.JPEG2000 && optionalParams != null && optionalParams.HasAttribute(CompressionRatioTag))
            {
                short[] ratio = optionalParams.GetInt16(CompressionRatioTag);
                if (ratio != null && ratio.Length > 0 && ratio[0] > 0)
                {
                    j2k = new gdcm.JPEG2000Codec();
                    j2k.SetRate(0, ratio[0]);
                    change.SetUserCodec(j2k);
                }
            }
            change.SetInput(image);
            // the filter holds the image by its own reference count and deletes it with itself
            GC.SuppressFinalize(image);
            try
            {
                if (!change.Change())
                    throw new FailException("Compression failed for transfer syntax " + transferSyntaxUID);
                gdcm.SequenceOfFragments fragments = change.GetOutput().GetDataElement().GetSequenceOfFragments();
                MemoryStream output = new MemoryStream();
                // All output fragments are joined into one byte array with nothing between them.
                for (uint i = 0; i < fragments.GetNumberOfFragments(); i++)
                {
                    gdcm.ByteValue value = fragments.GetFragment(i).GetByteValue();
                    uint size = value.GetLength().GetValueLength();
                    byte[] bytes = new byte[size];
                    value.GetBuffer(bytes, size);
                    output.Write(bytes, 0, (int)size);
                }
                return output.ToArray();
            }
            finally
            {
                // Runs on success and on failure, releasing the filter and any codec made for the
                // rate.
                change.Dispose();
                if (j2k != null)
                    j2k.Dispose();
            }
        }

        #endregion
    }
}
