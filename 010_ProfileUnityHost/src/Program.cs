using System;
using System.Linq;
using Ninject;
using Ninject.Web.AspNetCore;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Service;
using ProfileUnity.Host.Setup;

namespace ProfileUnity.Host
{
    /// <summary>
    /// Starts the host: the console service with typed commands when run from a console, the
    /// Windows service otherwise. "/c:WIDTH,HEIGHT" sizes the console window; "/loglevel:LEVEL"
    /// and "/port:PORT" replace the stored log level and web port for this run.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                new WindowsService().Run();
                return;
            }

            var setup = new NinjectSetup
            {
                LogLevel = Option(args, "loglevel"),
                Port = uint.TryParse(Option(args, "port"), out var port) ? port : 0
            };
            var kernel = new AspNetCoreKernel(setup);
            ProuHost.Kernel = kernel;
            kernel.Get<IConsoleService>().Run(args.FirstOrDefault(a => a.StartsWith("/c:", StringComparison.OrdinalIgnoreCase)) ?? string.Empty);
        }

        /// <summary>
        /// The value of the first "/name:value" argument, or null.
        /// </summary>
        private static string Option(string[] args, string name)
        {
            var prefix = $"/{name}:";
            return args.Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(prefix.Length)).FirstOrDefault();
        }
    }
}
