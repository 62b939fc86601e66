using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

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
            var certFile = Path.Combine(Directory.CreateTempSubdirectory("h021-flexdisk").FullName, "flexdisk.pem");
            _process = NodeStandIn.Start("flexdisk", $" --user {user} --password {password} --cert \"{certFile}\"", out var port);
            Port = port;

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
