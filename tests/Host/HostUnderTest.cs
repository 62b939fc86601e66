using System;
using System.IO;
using Ninject.Web.AspNetCore;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Setup;
using ProfileUnity.Public.Utility;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Host
{
    /// <summary>
    /// The host's kernel as Main builds it, over a settings file of the test's own that points at a MongoDB stand-in
    /// of its own (with the given database login, if any).
    /// </summary>
    internal sealed class HostUnderTest : IDisposable
    {
        private readonly MongodStandIn _mongod;

        public HostUnderTest(string user = null, string password = null)
        {
            _mongod = new MongodStandIn(user, password);
            var directory = Directory.CreateTempSubdirectory("h010-host").FullName;
            // The log folder in the form of the default setting ("logs\\" beside the executable), as the log collection
            // looks for it.
            var logs = Directory.CreateDirectory(Path.Combine(directory, "logs\\")).FullName;
            File.WriteAllText(Path.Combine(directory, "settings.json"),
                $"{{\"Database\":{{\"ConnectionString\":\"mongodb://{(user == null ? "" : $"{user}:{password}@")}127.0.0.1:{_mongod.Port}\"}},\"Logging\":{{\"Level\":\"Info\",\"Path\":\"{logs.Replace(@"\", @"\\")}\"}}}}");
            EnvironmentUtility.ExecutableFullPathOverride = directory;

            Kernel = new AspNetCoreKernel(new NinjectSetup());
            ProuHost.Kernel = Kernel;
        }

        public AspNetCoreKernel Kernel { get; }

        public string SettingsFile => EnvironmentUtility.SettingsFile;

        public void Dispose()
        {
            ProuHost.Stop(true);
            Kernel.Dispose();
            ProuHost.Kernel = null;
            EnvironmentUtility.ExecutableFullPathOverride = null;
            _mongod.Dispose();
        }
    }
}
