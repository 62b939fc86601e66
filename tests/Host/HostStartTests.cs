/*
 * Builds the host kernel through HostUnderTest, over a temporary settings file and database, and
 * checks the host's startup. Every bound interface resolves, the full start reaches a running web
 * API, one resource manager serves two interfaces, and an empty upgrade file is consumed. Each
 * test disposes its host, which stops it and clears the static state it set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Ninject;
using Ninject.Activation;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Tests.Host
{
    public class HostStartTests
    {
        [Fact]
        public void EveryServiceNinjectSetupBindsResolves()
        {
            using var host = new HostUnderTest();

            // Collects every interface in the loaded assemblies that the kernel can resolve; when
            // an assembly has types that fail to load, the types that did load are still used.
            var bound = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsInterface && !t.ContainsGenericParameters)
                .Where(t => host.Kernel.CanResolve(new Request(t, null, null, null, false, true)))
                .ToList();

            // More than 100 matches shows that the scan found the real bindings rather than
            // passing on an empty list.
            Assert.True(bound.Count > 100, $"{bound.Count} bound services found");
            Assert.All(bound, service => Assert.NotNull(host.Kernel.Get(service)));
        }

        [Fact]
        public async Task InitializeServiceStartsEveryPartUpToTheWebApi()
        {
            using var host = new HostUnderTest();
            var initialize = host.Kernel.Get<IInitializeService>();
            var web = host.Kernel.Get<IWebServiceManager>();
            var failed = false;

            // The callback flags a failed step; the loop then polls every 500 ms, for at most two
            // minutes, until the web service reports Running.
            initialize.Run(() => failed = true);
            try
            {
                var clock = Stopwatch.StartNew();
                while (web.State != ManagerState.Running && !failed && clock.Elapsed < TimeSpan.FromMinutes(2))
                    await Task.Delay(500);
                Assert.False(failed, "the start reported a failed step");

                // The callback accepts any server certificate, so the request reaches the API
                // whatever certificate the host serves.
                using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
                using var response = await client.GetAsync($"https://127.0.0.1:{web.BaseUri.Port}/api/authenticated");
                // A 401 from a protected route called without credentials shows the whole pipeline
                // is serving, routing and authentication included.
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
            finally
            {
                initialize.Stop();
            }
        }

        [Fact]
        public void OneResourceManagerServesBothItsInterfaces()
        {
            using var host = new HostUnderTest();

            Assert.Same(host.Kernel.Get<IConfigurationModuleResourceManager>(), host.Kernel.Get<IResourceManager>());
        }

        [Fact]
        public void AnEmptyUpgradeFileIsDeletedAndTheUpgradeStepPasses()
        {
            using var host = new HostUnderTest();
            // ExecutableDirectory points into the host's temporary folder, so the file is written
            // there.
            var upgradeFile = Path.Combine(EnvironmentUtility.ExecutableDirectory, ".upgrade");
            File.WriteAllText(upgradeFile, "");

            UpgradeScripts.Process(host.Kernel.Get<ILogManager>(), host.Kernel.Get<IProuDatabaseManager>(), host.Kernel.Get<IHostProuSettings>());

            Assert.False(File.Exists(upgradeFile));
        }
    }
}
