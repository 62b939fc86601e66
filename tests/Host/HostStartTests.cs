using System;
using System.Linq;
using System.Reflection;
using Ninject;
using Ninject.Activation;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public.Interfaces.Resouce;

namespace ProfileUnity.Tests.Host
{
    public class HostStartTests
    {
        [Fact]
        public void EveryServiceNinjectSetupBindsResolves()
        {
            using var host = new HostUnderTest();

            var bound = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.IsInterface && !t.ContainsGenericParameters)
                .Where(t => host.Kernel.CanResolve(new Request(t, null, null, null, false, true)))
                .ToList();

            Assert.True(bound.Count > 100, $"{bound.Count} bound services found");
            Assert.All(bound, service => Assert.NotNull(host.Kernel.Get(service)));
        }

        [Fact]
        public void OneResourceManagerServesBothItsInterfaces()
        {
            using var host = new HostUnderTest();

            Assert.Same(host.Kernel.Get<IConfigurationModuleResourceManager>(), host.Kernel.Get<IResourceManager>());
        }
    }
}
