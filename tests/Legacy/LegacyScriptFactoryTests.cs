using System.Reflection;
using ProfileUnity.Legacy.Script;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Interfaces.WindowsManagement;

namespace ProfileUnity.Tests.Legacy
{
    public class LegacyScriptFactoryTests
    {
        [Fact]
        public void A_configuration_is_written_as_a_client_script()
        {
            var configuration = new Configuration { Name = "h009 Sales Desktop", Comments = "sales floor" };
            configuration.DriveMappings.Add(new DriveMapping { DriveLetter = "S:", UncPath = @"\\files\sales", ExplorerLabel = "Sales", Action = DriveMappingActionType.Map });
            configuration.EnvironmentVariables.Add(new EnvironmentVariable { Variable = "TEAM", Value = "sales" });
            var factory = NewFactory();

            var script = factory.Load(configuration).Run(false);

            Assert.Contains("h009 Sales Desktop", script);
            Assert.Contains("Comment: sales floor", script);
            Assert.Contains(@"\\files\sales", script);
            Assert.Contains("TEAM", script);
        }

        [Fact]
        public void An_rdp_client_redirects_the_resources_its_columns_name()
        {
            var configuration = new Configuration { Name = "h6 Rdp" };
            configuration.RdpClients.Add(new RdpClient { Name = "desk", Computer = "ts01", Resources = RdpResourceFlag.OpenPrinters });
            var factory = NewFactory();

            var lines = factory.Load(configuration).Run(false).Split('\n');
            var names = lines.First(l => l.StartsWith("$scriptstart_rdp_field")).Split('"').Where((_, i) => i % 2 == 1).ToList();
            var values = lines.First(l => l.StartsWith("$scriptstart_rdp_0")).Split('"').Where((_, i) => i % 2 == 1).ToList();

            Assert.Equal("1", values[names.IndexOf("rdp_connect_printer")]);
            Assert.Equal("0", values[names.IndexOf("rdp_connect_smartcard")]);
            Assert.Equal("0", values[names.IndexOf("rdp_connect_pnp")]);
        }

        private static LegacyScriptFactory NewFactory() => new LegacyScriptFactory(
            Answers<IWebServiceManager>.With("get_BaseUri", new Uri("https://prou.example.test:8000/")),
            Answers<IGlobalVariableProuSettings>.With("get_Variables", new Dictionary<string, string>()),
            Answers<IAdministrativeTemplateManager>.With("ToRegistryEntries", new List<AdministrativeTemplateRegistry>()),
            Answers<IPathOverrideProuSettings>.With("get_OverrideSettings", new List<IPathOverrideSetting>()),
            Answers<IKeyValueManager>.With(),
            Answers<IAzureCommon>.With());

        /// <summary>An implementation of T answering the named members with the given values, the rest with defaults.</summary>
        public class Answers<T> : DispatchProxy
        {
            private Dictionary<string, object> _answers;

            public static T With(params object[] nameThenValue)
            {
                var proxy = Create<T, Answers<T>>();
                (proxy as Answers<T>)._answers = nameThenValue.Chunk(2).ToDictionary(p => (string)p[0], p => p[1]);
                return proxy;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (_answers.TryGetValue(targetMethod.Name, out var answer))
                {
                    return answer;
                }

                return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
            }
        }
    }
}
