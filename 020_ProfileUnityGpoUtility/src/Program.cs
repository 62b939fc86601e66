/*
 * Runs one Group Policy operation from the command line: create, import, delete, back up or link a
 * GPO. Main reads a verb and slash options from the raw arguments into static properties. It
 * builds a Ninject kernel from NinjectSetup with the logging options and resolves the log manager
 * and GPO manager that the action methods share. It then logs the parameters and runs the first
 * action whose required options are present, or prints help. Any exception is reported to standard
 * error.
 */
using Ninject;
using ProfileUnity.Logger;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.GroupPolicy;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using static ProfileUnity.Localization.Properties.NonTranslateRes;

namespace ProfileUnity.GpoUtility
{
    internal class Program
    {
        /// <summary>
        /// Static state filled once by Main and read by the action methods; each string option
        /// defaults to empty when absent.
        /// </summary>
        static string GpoDisplayName { get; set; }
        static string Ou { get; set; }
        static string GpoId { get; set; }
        static string BackupId { get; set; }
        static string Path { get; set; }
        static bool Debug { get; set; }
        static string DebugLevel { get; set; }
        static string LogPath { get; set; }
        static ILogManager LogManager { get; set; }
        static IGpoManager GpoManager { get; set; }

        static void Main()
        {
            var arguments = Environment.GetCommandLineArgs();
            // GetCommandLineArgs includes the executable path as its first element, so fewer than
            // three entries means fewer than two user arguments; for example, "create" alone shows
            // help instead of running.
            if (arguments.FirstOrDefault(x => x.ToLower() == "/?") != null || arguments.Length < 3)
            {
                ShowHelp();
                return;
            }
            // Verbs are matched case-insensitively anywhere in the argument list, so several can
            // be set at once. The else-if chain below then runs only the first, in the order
            // create, import, delete, backup, link.
            var create = arguments.FirstOrDefault(x => x.ToLower() == "create") != null;
            var import = arguments.FirstOrDefault(x => x.ToLower() == "import") != null;
            var remove = arguments.FirstOrDefault(x => x.ToLower() == "delete") != null;
            var backup = arguments.FirstOrDefault(x => x.ToLower() == "backup") != null;
            var link = arguments.FirstOrDefault(x => x.ToLower() == "link") != null;
            // Each option takes the trimmed text after its first colon from the first argument
            // with that prefix. For "/dir: C:\Backups " the first colon follows "dir", giving
            // "C:\Backups" with the drive colon kept.
            Path = arguments.Where(arg => arg.ToLower().StartsWith("/dir:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            GpoDisplayName = arguments.Where(arg => arg.ToLower().StartsWith("/dn:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            Ou = arguments.Where(arg => arg.ToLower().StartsWith("/ou:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            GpoId = arguments.Where(arg => arg.ToLower().StartsWith("/id:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            BackupId = arguments.Where(arg => arg.ToLower().StartsWith("/backupid:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            // Any /log: option turns on file logging. The level falls back to "error" only when
            // the option is absent; a bare "/log:" yields an empty level.
            Debug = arguments.FirstOrDefault(x => x.ToLower().StartsWith("/log:")) != null;
            DebugLevel = arguments.Where(arg => arg.ToLower().StartsWith("/log:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "error";
            LogPath = arguments.Where(arg => arg.ToLower().StartsWith("/logpath:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "";
            try
            {
                // Ninject container
                Logger.LogManager.LogToConsole = false;
                // The module's Load runs when the kernel is constructed, so these logging options
                // are applied before the log manager is resolved below.
                var setup = new NinjectSetup { LogToFile = Debug, LogLevel = DebugLevel, LogPath = LogPath };
                // The kernel and its singletons are disposed when the chosen action returns or
                // throws.
                using (var kernel = new StandardKernel(setup))
                {
                    LogManager = kernel.Get<ILogManager>();
                    GpoManager = kernel.Get<IGpoManager>();
                    var userName = WindowsIdentity.GetCurrent().Name;

                    // Parameters
                    LogManager.Info("Parameters (Running process as: {0})", userName);
                    LogManager.Info("==========");
                    LogManager.Info("id: {0}", GpoId);
                    LogManager.Info("dn: {0}", GpoDisplayName);
                    LogManager.Info("ou: {0}", Ou);
                    LogManager.Info("dir: {0}", Path);
                    LogManager.Info("backupid: {0}", BackupId);
                    LogManager.Info("log: {0}", DebugLevel);
                    LogManager.Info("logpath: {0}", LogPath);
                    LogManager.Info("currentpath: {0}", Environment.CurrentDirectory);
                    LogManager.Info($"Create: {create}, Import: {import}, Link: {link}, Delete: {remove}, Backup: {backup}");

                    // Create
                    if (create && GpoDisplayName.IsNotEmpty())
                    {
                        Create();
                    }

                    // Import
                    else if (import && GpoId.IsNotEmpty() && Path.IsNotEmpty())
                    {
                        Import();
                    }

                    // Delete
                    else if (remove && GpoId.IsNotEmpty())
                    {
                        Delete();
                    }

                    // Backup
                    else if (backup && GpoId.IsNotEmpty())
                    {
                        Backup();
                    }

                    // Link
                    else if (link && GpoId.IsNotEmpty() && Ou.IsNotEmpty())
                    {
                        Link();
                    }

                    // Invalid
                    else
                    {
                        InvalidArguments();
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches failures during kernel setup, when LogManager may still be
                // null, which is why ConsoleOutError uses a null-conditional call.
                ConsoleOutError(ex.Message);
            }
        }

        private static void Backup()
        {

            if (!Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }
            // A relative path resolves against the current directory, and the full path is printed
            // so the user sees where the backup goes.
            ConsoleOutInfo("Backing up to: {0}".F(System.IO.Path.GetFullPath(Path)));
            GpoManager.Backup(GpoId, Path);
            ConsoleOutInfo("GPO backed up");
        }

        private static void ConsoleOutError(string message)
        {
            Console.Error.WriteLine(message);
            LogManager?.Error(message);
        }

        private static void ConsoleOutInfo(string message)
        {
            Console.Out.WriteLine(message);
            // Called only after Main has resolved LogManager, so no null check is made.
            LogManager.Info(message);
        }

        private static void Create()
        {
            var gpo = GpoManager.Create(GpoDisplayName);
            // The file name is relative, so the JSON lands in the current working directory and
            // replaces any earlier file of that name.
            var fileOut = "gpo-json-create.json";
            try
            {
                File.WriteAllText(fileOut, Newtonsoft.Json.JsonConvert.SerializeObject(gpo));
            }
            catch (Exception ex)
            {
                // A failed JSON write is logged at debug level only and does not stop the success
                // report below.
                LogManager.Debug("Unable to write to " + fileOut + ", Message: " + ex.Message);
            }

            ConsoleOutInfo("GPO created");
            ConsoleOutInfo("===========");
            ConsoleOutInfo("Display name: '{0}'".F(gpo.DisplayName));
            ConsoleOutInfo("ID: '{0}'".F(gpo.Id));
        }

        private static void Delete()
        {
            GpoManager.Delete(GpoId);
            ConsoleOutInfo("GPO deleted");
        }

        private static void Import()
        {
            // BackupId is passed even when empty, because Main does not require /backupid: for an
            // import.
            GpoManager.Import(GpoId, Path, BackupId);
            ConsoleOutInfo("GPO imported");
        }

        private static void InvalidArguments()
        {
            // InvalidCommandArguments comes from the statically imported NonTranslateRes resource
            // class.
            Console.WriteLine(InvalidCommandArguments);
            Console.WriteLine();
            ShowHelp();
        }

        private static void Link()
        {
            GpoManager.Link(GpoId, Ou);
            ConsoleOutInfo("GPO linked");
        }

        private static void ShowHelp()
        {
            Console.WriteLine("USAGE:");
            // Doubled braces print literal braces around the verb list, and {0} is the
            // executable's file name.
            Console.WriteLine("\t{0} {{ create | import | delete | backup | link }}", EnvironmentUtility.ExecutableFilename);
            Console.WriteLine();
            Console.WriteLine("\tCREATE options:");
            Console.WriteLine("\t\t[/dn:gpo display name]");
            Console.WriteLine();
            Console.WriteLine("\tIMPORT options:");
            Console.WriteLine("\t\t[/id:gpo id to import into]");
            Console.WriteLine("\t\t[/dir:directory to import from]");
            Console.WriteLine();
            Console.WriteLine("\tDELETE options:");
            Console.WriteLine("\t\t[/id:gpo id to delete]");
            Console.WriteLine();
            Console.WriteLine("\tBACKUP options:");
            Console.WriteLine("\t\t[/id:gpo id to backup]");
            Console.WriteLine("\t\t[/dir:directory to backup to]");
            Console.WriteLine();
            Console.WriteLine("\tLINK options:");
            Console.WriteLine("\t\t[/id:gpo id to link]");
            Console.WriteLine("\t\t[/ou:organizational unit to link to]");
            Console.WriteLine();
            Console.WriteLine("\tGENERAL options:");
            Console.WriteLine("\t\t[/log:<fatal|error|warning|info|debug>]");
        }
    }
}
