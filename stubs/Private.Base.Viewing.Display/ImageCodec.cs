// Stand-in for the platform's image codec: renders a DICOM image object (grey scale through rescale and window, or RGB) to 8-bit RGB with System.Drawing and writes it as BMP, GIF, PNG, TIFF or JPEG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.Display;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Viewing.Display
{
    public class ImageCodec : MarshalByRefObject, ICodec, IConfiguration
    {
        private const uint SamplesPerPixel = 0x00280002, Photometric = 0x00280004, PlanarConfiguration = 0x00280006, NumberOfFrames = 0x00280008;
        private const uint Rows = 0x00280010, Columns = 0x00280011, BitsAllocated = 0x00280100, BitsStored = 0x00280101, PixelRepresentation = 0x00280103;
        private const uint WindowCenter = 0x00281050, WindowWidth = 0x00281051, RescaleIntercept = 0x00281052, RescaleSlope = 0x00281053;
        private const uint PixelData = 0x7FE00010, DataSetPixelData = 0x2001107D;

        private IDataObject image;

        public IDataObject ConfigurationData { get; set; }

        public void Init(IDataObject imageObject)
        {
            image = imageObject;
        }

        public void WriteBmpStream(Stream stream) { Write(stream, 0, ImageFormat.Bmp, null); }
        public void WriteGifStream(Stream stream) { Write(stream, 0, ImageFormat.Gif, null); }
        public void WritePngStream(Stream stream) { Write(stream, 0, ImageFormat.Png, null); }
        public void WriteTiffStream(Stream stream) { Write(stream, 0, ImageFormat.Tiff, null); }

        /// <summary>JPEG quality 100 - compressionRatio (0 gives quality 90), at least 5.</summary>
        public void WriteJpegStream(int frameIndex, Stream stream, int compressionRatio)
        {
            long quality = compressionRatio > 0 ? Math.Max(5, 100 - compressionRatio) : 90;
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            Write(stream, frameIndex, ImageFormat.Jpeg, parameters);
        }

        private void Write(Stream stream, int frameIndex, ImageFormat format, EncoderParameters parameters)
        {
            using (Bitmap bmp = Render(frameIndex))
            {
                if (parameters == null)
                {
                    bmp.Save(stream, format);
                    return;
                }
                ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == format.Guid);
                bmp.Save(stream, encoder, parameters);
            }
        }

        /// <summary>The attribute of the object, else of its (hierarchical) parents.</summary>
        private IDataObject Holder(uint tag)
        {
            IDataObject o = image;
            while (o != null && !o.HasAttribute(tag))
                o = o is IHierarchicalDataObject ? ((IHierarchicalDataObject)o).Parent : null;
            return o;
        }

        private int Int(uint tag, int defaultValue)
        {
            IDataObject o = Holder(tag);
            if (o == null) return defaultValue;
            try { return DAIUtil.GetIntegerValue(o, null, tag); }
            catch (Exception) { return defaultValue; }
        }

        private double? Double(uint tag)
        {
            IDataObject o = Holder(tag);
            if (o == null) return null;
            try
            {
                double[] values = DAIUtil.GetDoubleArrayValue(o, tag);
                if (values != null && values.Length > 0) return values[0];
            }
            catch (Exception) { }
            string text = DAIUtil.GetStringValue(o, tag);
            double d;
            if (text != null && double.TryParse(text.Split('\\')[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        private Bitmap Render(int frameIndex)
        {
            if (image == null) throw new FailException("Codec not initialised with an image");
            int rows = Int(Rows, 0), columns = Int(Columns, 0);
            int samples = Int(SamplesPerPixel, 1), bitsAllocated = Int(BitsAllocated, 8);
            int bitsStored = Int(BitsStored, bitsAllocated), planar = Int(PlanarConfiguration, 0), frames = Math.Max(1, Int(NumberOfFrames, 1));
            bool signed = Int(PixelRepresentation, 0) == 1;
            IDataObject pixelHolder = Holder(PixelData) ?? Holder(DataSetPixelData);
            IBulkData bulk = pixelHolder == null ? null : DAIUtil.GetBulkDataValue(pixelHolder, pixelHolder.HasAttribute(PixelData) ? PixelData : DataSetPixelData);
            if (rows <= 0 || columns <= 0 || bulk == null)
                throw new FailException("Object " + image.Type + " holds no displayable image (rows " + rows + ", columns " + columns + ", pixel data " + (bulk != null) + ")");
            byte[] pixels = BulkDataUtil.GetAllBytes(bulk);
            int bytesPerSample = (bitsAllocated + 7) / 8;
            int frameBytes = rows * columns * samples * bytesPerSample;
            if (frameIndex < 0 || frameIndex >= frames || pixels.Length < frameBytes * (frameIndex + 1)) frameIndex = 0;
            if (pixels.Length < frameBytes)
                throw new FailException("Pixel data holds " + pixels.Length + " bytes, a frame needs " + frameBytes);
            int offset = frameBytes * frameIndex;
            byte[] rgb = new byte[rows * columns * 3];
            if (samples >= 3)
            {
                int plane = rows * columns * bytesPerSample;
                for (int i = 0; i < rows * columns; i++)
                    for (int c = 0; c < 3; c++)
                    {
                        int at = planar == 1 ? offset + c * plane + i * bytesPerSample : offset + (i * samples + c) * bytesPerSample;
                        rgb[i * 3 + c] = bytesPerSample == 1 ? pixels[at] : pixels[at + 1];
                    }
            }
            else
            {
                double[] values = new double[rows * columns];
                double slope = Double(RescaleSlope) ?? 1.0, intercept = Double(RescaleIntercept) ?? 0.0;
                int mask = bitsStored >= 32 ? -1 : (1 << bitsStored) - 1;
                for (int i = 0; i < values.Length; i++)
                {
                    int at = offset + i * bytesPerSample;
                    int raw = bytesPerSample == 1 ? pixels[at] : bytesPerSample == 2 ? BitConverter.ToUInt16(pixels, at) : BitConverter.ToInt32(pixels, at);
                    raw &= mask;
                    if (signed && bitsStored < 32 && (raw & (1 << (bitsStored - 1))) != 0) raw -= 1 << bitsStored;
                    values[i] = raw * slope + intercept;
                }
                double? center = Double(WindowCenter), width = Double(WindowWidth);
                double low, high;
                if (center.HasValue && width.HasValue && width.Value > 0)
                {
                    low = center.Value - 0.5 - (width.Value - 1) / 2;
                    high = center.Value - 0.5 + (width.Value - 1) / 2;
                }
                else
                {
                    low = values.Min();
                    high = values.Max();
                }
                bool invert = (DAIUtil.GetStringValue(Holder(Photometric), Photometric) ?? "").Trim() == "MONOCHROME1";
                for (int i = 0; i < values.Length; i++)
                {
                    double v = high > low ? (values[i] - low) / (high - low) * 255.0 : (values[i] > low ? 255 : 0);
                    byte g = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
                    if (invert) g = (byte)(255 - g);
                    rgb[i * 3] = rgb[i * 3 + 1] = rgb[i * 3 + 2] = g;
                }
            }
            Bitmap bmp = new Bitmap(columns, rows, PixelFormat.Format24bppRgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[columns * 3];
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        int i = (y * columns + x) * 3;
                        row[x * 3] = rgb[i + 2];
                        row[x * 3 + 1] = rgb[i + 1];
                        row[x * 3 + 2] = rgb[i];
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }
    }
}
