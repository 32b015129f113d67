// Stand-in for the platform's storage-device access: a stored composite loaded from its URI, header and pixel data.
using System;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface ILoadableDicomObject : IDisposable
    {
        DicomObject Header { get; }
        /// <summary>The composite URI it was loaded from.</summary>
        string URI { get; }
        /// <summary>The pixel data in unmanaged memory, valid until Dispose.</summary>
        IntPtr Pixels { get; }
    }
}
