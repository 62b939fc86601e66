using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProfileUnity.Tests.Support
{
    /// <summary>
    /// Starts a Node stand-in (stubs/NAME/server.js) on a free loopback port and waits until it listens.
    /// </summary>
    internal static class NodeStandIn
    {
        public static Process Start(string name, string argumentsAfterPort, out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", name, "server.js"))) dir = dir.Parent;
            var process = Process.Start(new ProcessStartInfo("node",
                $"\"{Path.Combine(dir.FullName, "stubs", name, "server.js")}\" {port}{argumentsAfterPort}"));
            for (var i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            return process;
        }
    }
}
