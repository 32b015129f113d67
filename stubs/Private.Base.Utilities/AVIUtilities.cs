// Stand-in for the platform's native AVI library: writes one AVI movie of uncompressed 24-bit frames (RIFF AVI 1.0 with idx1 index), frame by frame from bitmap handles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class AVIUtilities
    {
        private static FileStream file;
        private static BinaryWriter writer;
        private static int width, height, frameRate;
        private static long moviListStart;
        private static readonly List<int> frameSizes = new List<int>();
        private static string lastError = "";

        /// <summary>Starts a new movie file with the first frame's size; 0 on success. Compression and the options dialog are not offered: frames are stored uncompressed.</summary>
        public static int Init(string fileName, int framesPerSecond, IntPtr firstFrame, bool showOptionsDialog, string compressionType, int compressionRatio)
        {
            try
            {
                Release(true);
                using (Bitmap bmp = Image.FromHbitmap(firstFrame))
                {
                    width = bmp.Width;
                    height = bmp.Height;
                }
                frameRate = framesPerSecond > 0 ? framesPerSecond : 1;
                frameSizes.Clear();
                file = new FileStream(fileName.Replace('\\', Path.DirectorySeparatorChar), FileMode.Create, FileAccess.ReadWrite);
                writer = new BinaryWriter(file);
                WriteHeaders();
                return 0;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return -1;
            }
        }

        /// <summary>Appends the bitmap as the next frame; 0 on success.</summary>
        public static int AddFrame(IntPtr frame)
        {
            if (writer == null)
            {
                lastError = "AVI stream not initialised";
                return -1;
            }
            try
            {
                using (Bitmap source = Image.FromHbitmap(frame))
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(source, 0, 0, width, height);
                    int stride = (width * 3 + 3) & ~3;
                    byte[] dib = new byte[stride * height];
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        byte[] row = new byte[width * 3];
                        for (int y = 0; y < height; y++)
                        {
                            Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                            Array.Copy(row, 0, dib, (height - 1 - y) * stride, row.Length);
                        }
                    }
                    finally
                    {
                        bmp.UnlockBits(data);
                    }
                    FourCC("00db");
                    writer.Write(dib.Length);
                    writer.Write(dib);
                    frameSizes.Add(dib.Length);
                }
                return 0;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return -1;
            }
        }

        /// <summary>Finishes the movie (index, sizes, frame counts); with error set the file is just closed.</summary>
        public static void Release(bool error)
        {
            if (writer == null) return;
            try
            {
                if (!error) Finish();
            }
            finally
            {
                writer.Close();
                writer = null;
                file = null;
            }
        }

        public static string GetLastErrorMessage()
        {
            return lastError;
        }

        /// <summary>Frees a bitmap handle made by Bitmap.GetHbitmap.</summary>
        public static bool DeleteObject(IntPtr handle)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return GdipDisposeImage(handle) == 0;
            return GdiDeleteObject(handle);
        }

        [DllImport("gdiplus")]
        private static extern int GdipDisposeImage(IntPtr image);

        [DllImport("gdi32", EntryPoint = "DeleteObject")]
        private static extern bool GdiDeleteObject(IntPtr handle);

        private static void FourCC(string code)
        {
            writer.Write(Encoding.ASCII.GetBytes(code));
        }

        private static int FrameBytes { get { return ((width * 3 + 3) & ~3) * height; } }

        private static void WriteHeaders()
        {
            FourCC("RIFF"); writer.Write(0); FourCC("AVI ");
            FourCC("LIST"); writer.Write(4 + 8 + 56 + 8 + 4 + 8 + 56 + 8 + 40); FourCC("hdrl");
            FourCC("avih"); writer.Write(56);
            writer.Write(1000000 / frameRate); writer.Write(FrameBytes * frameRate); writer.Write(0);
            writer.Write(0x10); writer.Write(0); writer.Write(0); writer.Write(1); writer.Write(FrameBytes);
            writer.Write(width); writer.Write(height); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            FourCC("LIST"); writer.Write(4 + 8 + 56 + 8 + 40); FourCC("strl");
            FourCC("strh"); writer.Write(56);
            FourCC("vids"); FourCC("DIB "); writer.Write(0); writer.Write((short)0); writer.Write((short)0); writer.Write(0);
            writer.Write(1); writer.Write(frameRate); writer.Write(0); writer.Write(0); writer.Write(FrameBytes); writer.Write(-1); writer.Write(0);
            writer.Write((short)0); writer.Write((short)0); writer.Write((short)width); writer.Write((short)height);
            FourCC("strf"); writer.Write(40);
            writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
            writer.Write(0); writer.Write(FrameBytes); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
            FourCC("LIST"); moviListStart = file.Position; writer.Write(0); FourCC("movi");
        }

        private static void Finish()
        {
            long moviEnd = file.Position;
            FourCC("idx1"); writer.Write(16 * frameSizes.Count);
            int offset = 4;
            foreach (int size in frameSizes)
            {
                FourCC("00db"); writer.Write(0x10); writer.Write(offset); writer.Write(size);
                offset += 8 + size;
            }
            long end = file.Position;
            file.Position = 4; writer.Write((int)(end - 8));
            file.Position = 12 + 8 + 4 + 8 + 16; writer.Write(frameSizes.Count);
            file.Position = 12 + 8 + 4 + 8 + 56 + 12 + 8 + 32; writer.Write(frameSizes.Count);
            file.Position = moviListStart; writer.Write((int)(moviEnd - moviListStart - 4));
            file.Position = end;
        }
    }
}
