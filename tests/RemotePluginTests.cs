/*
 * Runs the RemoteFiles plug-in commands through HostRun against a FileTransferService that serves
 * a fresh folder on loopback. The constructor gives each test its own folder and port, and Dispose
 * stops the service and deletes the folder. The single test chains store, read, list and delete,
 * so every later step uses the identifier that store printed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zentevik.EvvaVex.Services;

namespace Tests
{
    /// <summary>
    /// The remote file plug-ins of the start's RemoteFiles repository against the stand-in
    /// file-transfer service on 127.0.0.1.
    /// </summary>
    public class RemotePluginTests : IDisposable
    {
        private readonly string served = HostRun.NewFolder();

        public RemotePluginTests()
        {
            // Binding port 0 lets the system pick a free port. The listener is stopped before
            // FileTransferService.Start takes the same number, which is also published in
            // FILE_SERVICE_PORT of this process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("FILE_SERVICE_PORT", port.ToString());
            FileTransferService.Start(served, port);
        }

        public void Dispose()
        {
            FileTransferService.Stop();
            Directory.Delete(served, true);
        }

        [Fact]
        public void StoreReadInChunksListAndDeleteThroughTheService()
        {
            string source = Path.Combine(served, "source.bin");
            var bytes = new byte[100000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(source, bytes);

            string output;
            Assert.Equal(0, HostRun.Run(out output, "plugin", "store", "RemoteFiles", source));
            // Store's output is "stored " followed by the identifier; trimming first drops the
            // line end.
            string stored = output.Trim().Substring("stored ".Length);

            // 100000 bytes come back in several 16 KiB chunks, the last one short, then the end.
            string copy = Path.Combine(served, "copy.bin");
            // With 16384-byte chunks that is six full ones (98304 bytes) and a last one of 1696
            // bytes.
            Assert.Equal(0, HostRun.Run(out output, "plugin", "read", "RemoteFiles", stored, copy));
            Assert.Equal(bytes, File.ReadAllBytes(copy));

            Assert.Equal(0, HostRun.Run(out output, "plugin", "list", "RemoteFiles"));
            Assert.Contains("file " + stored, output);
            // Takes the text after the first "free " up to its line end as a number, which must be
            // positive.
            Assert.True(long.Parse(output.Substring(output.IndexOf("free ") + 5).Split('\n')[0]) > 0);

            Assert.Equal(0, HostRun.Run(out output, "plugin", "delete", "RemoteFiles", stored));
            Assert.Contains("deleted True", output);
            // Deleting the same identifier a second time must give 1.
            Assert.Equal(1, HostRun.Run(out output, "plugin", "delete", "RemoteFiles", stored));
        }
    }
}
