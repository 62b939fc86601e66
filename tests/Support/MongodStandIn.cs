using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProfileUnity.Tests.Support
{
    /// <summary>
    /// A MongoDB stand-in (stubs/mongod) of the test's own on a free port, so the settings keys
    /// and audit records start empty whatever other tests left in the shared one; with a user, every
    /// connection has to sign in with that account.
    /// </summary>
    public sealed class MongodStandIn : IDisposable
    {
        private readonly Process _process;

        public MongodStandIn(string user = null, string password = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "mongod", "server.js"))) dir = dir.Parent;
            _process = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(dir.FullName, "stubs", "mongod", "server.js")}\" {Port}" + (user == null ? "" : $" --user {user} --password {password}")));
            for (var i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        public int Port { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
