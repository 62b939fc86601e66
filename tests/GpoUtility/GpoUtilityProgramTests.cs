/*
 * Runs the built group policy tool as a child process and checks its help text, and builds the
 * tool's Ninject services to see where logging goes when no log path is set. Run starts the
 * executable from the test output folder, passes each argument unsplit, and returns only what the
 * tool wrote to standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ninject;
using ProfileUnity.GpoUtility;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Tests.GpoUtility
{
    /// <summary>
    /// The group policy tool (020) started as the host starts it, by its file name beside the host:
    /// the verb, then "/name:value" options. "/?" anywhere, or fewer than two arguments, shows the
    /// help.
    /// </summary>
    public class GpoUtilityProgramTests
    {
        private static string Run(params string[] arguments)
        {
            // Both output streams are redirected, so nothing from the tool reaches the test
            // console.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ProfileUnity.GpoUtility.exe")) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            // Standard output is read in the background while standard error is drained here, so
            // the child never blocks on a full error pipe while the test waits on output; the
            // result is taken only after the process exits.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output.Result;
        }

        [Fact]
        public void HelpWinsOverAVerbAndShowsEveryVerbWithItsOptions()
        {
            var help = Run("create", "/dn:h020 policy", "/?");

            Assert.StartsWith("USAGE:" + Environment.NewLine + "\tProfileUnity.GpoUtility.exe { create | import | delete | backup | link }", help);
            Assert.Contains("\tIMPORT options:" + Environment.NewLine + "\t\t[/id:gpo id to import into]" + Environment.NewLine + "\t\t[/dir:directory to import from]", help);
            Assert.Contains("\tLINK options:" + Environment.NewLine + "\t\t[/id:gpo id to link]" + Environment.NewLine + "\t\t[/ou:organizational unit to link to]", help);
        }

        [Fact]
        public void AVerbWithoutOptionsIsTooFewArgumentsAndShowsTheHelp()
        {
            // A lone verb is fewer than two arguments, so its output must match the plain help
            // output exactly.
            Assert.Equal(Run("/?"), Run("delete"));
            Assert.StartsWith("USAGE:", Run());
        }

        [Fact]
        public void WithoutALogPathTheToolStillBuildsItsServicesAndLogsUnderLogs()
        {
            // An empty LogPath falls back to the relative folder name logs.
            using var kernel = new StandardKernel(new NinjectSetup { LogToFile = true, LogLevel = "info", LogPath = "" });

            Assert.Equal("logs", kernel.Get<ILoggingProuSettings>().Path);
        }
    }
}
