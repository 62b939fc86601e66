using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ProfileUnity.Tests.Support
{
    /// <summary>
    /// A FlexDisk stand-in (stubs/flexdisk) of the test's own on a free port with one account. Its self-signed
    /// certificate is trusted for the test in the CurrentUser\Root store, which .NET on Linux builds chains with (the
    /// start trusts it through SSL_CERT_FILE, which a running process no longer reads).
    /// </summary>
    public sealed class FlexDiskStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly X509Certificate2 _certificate;

        public FlexDiskStandIn(string user, string password)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "flexdisk", "server.js"))) dir = dir.Parent;
            var certFile = Path.Combine(Directory.CreateTempSubdirectory("h021-flexdisk").FullName, "flexdisk.pem");
            _process = Process.Start(new ProcessStartInfo("node",
                $"\"{Path.Combine(dir.FullName, "stubs", "flexdisk", "server.js")}\" {Port} --user {user} --password {password} --cert \"{certFile}\""));
            for (var i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch (SocketException) { Thread.Sleep(200); }
            }

            _certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certFile));
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        public int Port { get; }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_certificate);
            }
            _process.Kill();
            _process.Dispose();
        }
    }
}
