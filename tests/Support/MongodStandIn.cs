using System;
using System.Diagnostics;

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
            _process = NodeStandIn.Start("mongod", user == null ? "" : $" --user {user} --password {password}", out var port);
            Port = port;
        }

        public int Port { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
