// Stand-in for the platform's storage device: a stored composite loaded from its file, pixel data copied to unmanaged memory on first use.
using System;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public class LoadableDicomObject : ILoadableDicomObject
    {
        private const uint PixelDataTag = 0x7FE00010u;
        private readonly DicomObject header;
        private readonly byte[] pixelData;
        private IntPtr pixels = IntPtr.Zero;

        public LoadableDicomObject(string path)
        {
            URI = path;
            DicomObject stored = DicomObjectFile.Load(path);
            byte[] bytes = null;
            stored.Get(Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit.DicomObjectConversionUtils.GetUspDictionaryTag(PixelDataTag), ref bytes);
            pixelData = bytes ?? new byte[0];
            stored.Remove(PixelDataTag);
            header = stored;
        }

        public DicomObject Header { get { return header; } }

        public string URI { get; private set; }

        public IntPtr Pixels
        {
            get
            {
                if (pixels == IntPtr.Zero)
                {
                    pixels = Marshal.AllocHGlobal(Math.Max(1, pixelData.Length));
                    Marshal.Copy(pixelData, 0, pixels, pixelData.Length);
                }
                return pixels;
            }
        }

        public void Dispose()
        {
            if (pixels != IntPtr.Zero) Marshal.FreeHGlobal(pixels);
            pixels = IntPtr.Zero;
        }
    }
}
