/*
 * Feeds ConsoleService a script of typed commands through a replaced Console input. It checks that
 * the commands change the host settings in memory, in the settings file and in the database, that
 * an unknown command is reported, and that exit ends the loop. The console is built from the
 * kernel's services except for the start step, which is NoStart.
 */
using System;
using System.IO;
using Ninject;
using ProfileUnity.Host.Service;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Printer;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Tests.Host
{
    public class ConsoleServiceTests
    {
        private sealed class NoStart : IInitializeService
        {
            public void Run(Action onErrorCallback) { }

            public void Stop() { }
        }

        [Fact]
        public void TypedCommandsChangeAndSaveTheSettingsUntilExit()
        {
            using var host = new HostUnderTest();
            var settings = host.Kernel.Get<IHostProuSettings>();
            var output = new StringWriter();
            // The real console streams are kept so the finally block can put them back even when
            // Run throws.
            var (consoleIn, consoleOut) = (Console.In, Console.Out);
            // The start itself (InitializeService) stops at Windows-only APIs on this machine, so the console gets a
            // substitute for it; every other service is the kernel's own.
            var console = new ConsoleService(host.Kernel.Get<ILogManager>(), settings, host.Kernel.Get<IHeartBeatMonitor>(),
                host.Kernel.Get<ICommandFactory>(), host.Kernel.Get<ICertificateManager>(), host.Kernel.Get<IWebServiceManager>(),
                host.Kernel.Get<IRabbitMqManager>(), host.Kernel.Get<IRemoteManager>(), host.Kernel.Get<IPrinterManager>(),
                host.Kernel.Get<IFlexDiskManager>(), new NoStart());
            // Each line is one command; exit ends Run, so the test continues once all four lines
            // are read.
            Console.SetIn(new StringReader("port 8443\nloglevel debug\nfly-away\nexit\n"));
            Console.SetOut(output);
            try
            {
                console.Run();
            }
            finally
            {
                Console.SetIn(consoleIn);
                Console.SetOut(consoleOut);
            }

            Assert.Equal(8443u, settings.Web.Port);
            Assert.Equal("debug", settings.Logging.Level);
            // The new level is saved as JSON in the settings file. The settings are also stored
            // under the global setting key in the database, where the new port shows.
            Assert.Contains("\"Level\": \"debug\"", File.ReadAllText(host.SettingsFile));
            Assert.Contains("8443", host.Kernel.Get<IProuDatabaseManager>().GetKeyValue(EnvironmentUtility.GlobalSettingKey));
            Assert.Contains(string.Format(NonTranslateRes.InvalidConsoleCommand, "fly-away"), output.ToString());
            // Changing the port does not start the web service; it stays Idle.
            Assert.Equal(ManagerState.Idle, host.Kernel.Get<IWebServiceManager>().State);
        }
    }
}
