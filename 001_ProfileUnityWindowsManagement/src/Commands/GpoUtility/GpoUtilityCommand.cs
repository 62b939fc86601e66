/*
 * Builds one run of the group policy tool that ships beside the host. GpoUtilityCommand only
 * chooses the operation and returns a new command for it. The shared base class puts the
 * executable path and the verb first, and each subclass adds its own setters, all of which go
 * through AppendOption. Options therefore follow the verb in the order the setters are called. The
 * preflight check looks for the file only after the base checks.
 */
using System.IO;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Commands.GpoUtility;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.WindowsManagement.Commands.GpoUtility
{
    /// <summary>
    /// Picks the operation of the group policy tool that ships beside the host.
    /// </summary>
    internal class GpoUtilityCommand : IGpoUtilityCommand
    {
        /// <summary>
        /// Passed to every operation command that this selector creates.
        /// </summary>
        private readonly ILogManager _logManager;

        public GpoUtilityCommand(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Each selector call makes a new command, so two calls never share arguments.
        /// </summary>
        public IGpoUtilityBackupCommand Backup() => new GpoUtilityBackupCommand(_logManager);

        public IGpoUtilityCreateCommand Create() => new GpoUtilityCreateCommand(_logManager);

        public IGpoUtilityDeleteCommand Delete() => new GpoUtilityDeleteCommand(_logManager);

        public IGpoUtilityImportCommand Import() => new GpoUtilityImportCommand(_logManager);

        public IGpoUtilityLinkCommand Link() => new GpoUtilityLinkCommand(_logManager);
    }

    /// <summary>
    /// One run of the tool: the verb first, then "/name:value" options, each quoted whole so a
    /// value with spaces stays one argument.
    /// </summary>
    internal abstract class GpoUtilityGeneralCommand : Command, IGpoUtilityGeneralCommand
    {
        public const string FILENAME = "ProfileUnity.GpoUtility.exe";

        protected GpoUtilityGeneralCommand(ILogManager logManager, string verb) : base(logManager)
        {
            SetCommand(Path.Combine(EnvironmentUtility.ExecutableDirectory, FILENAME));
            // The verb is appended in the constructor, before any option setter can run, so it is
            // always the first argument.
            Arguments.Append(verb + " ");
        }

        /// <summary>
        /// Appends two separate options, /log and /logpath, and returns the general interface, so
        /// an operation-specific setter cannot be chained after it without a cast.
        /// </summary>
        public IGpoUtilityGeneralCommand WithDebug(string debugLevel, string logPath)
        {
            AppendOption("log", debugLevel);
            AppendOption("logpath", logPath);
            return this;
        }

        protected void AppendOption(string name, string value)
        {
            // Name and value are joined before quoting, so AppendOption("dir", @"C:\Gpo Backups")
            // quotes /dir:C:\Gpo Backups as one argument and then adds a separating space.
            Arguments.Append(QuoteArgument($"/{name}:{value}") + " ");
        }

        protected override void PreflightCheck()
        {
            base.PreflightCheck();
            CheckForFile();
        }
    }

    internal class GpoUtilityBackupCommand : GpoUtilityGeneralCommand, IGpoUtilityBackupCommand
    {
        public GpoUtilityBackupCommand(ILogManager logManager) : base(logManager, "backup") { }

        public IGpoUtilityBackupCommand WithDir(string dir) { AppendOption("dir", dir); return this; }

        /// <summary>
        /// Setters can be called more than once; each call appends another /id option rather than
        /// replacing the earlier one.
        /// </summary>
        public IGpoUtilityBackupCommand WithId(string gpoId) { AppendOption("id", gpoId); return this; }
    }

    internal class GpoUtilityCreateCommand : GpoUtilityGeneralCommand, IGpoUtilityCreateCommand
    {
        public GpoUtilityCreateCommand(ILogManager logManager) : base(logManager, "create") { }

        public IGpoUtilityCreateCommand WithDisplayName(string gpoDisplayName) { AppendOption("dn", gpoDisplayName); return this; }
    }

    internal class GpoUtilityDeleteCommand : GpoUtilityGeneralCommand, IGpoUtilityDeleteCommand
    {
        public GpoUtilityDeleteCommand(ILogManager logManager) : base(logManager, "delete") { }

        public IGpoUtilityDeleteCommand WithId(string gpoId) { AppendOption("id", gpoId); return this; }
    }

    internal class GpoUtilityImportCommand : GpoUtilityGeneralCommand, IGpoUtilityImportCommand
    {
        public GpoUtilityImportCommand(ILogManager logManager) : base(logManager, "import") { }

        public IGpoUtilityImportCommand WithDir(string dir) { AppendOption("dir", dir); return this; }

        public IGpoUtilityImportCommand WithId(string gpoId) { AppendOption("id", gpoId); return this; }
    }

    internal class GpoUtilityLinkCommand : GpoUtilityGeneralCommand, IGpoUtilityLinkCommand
    {
        public GpoUtilityLinkCommand(ILogManager logManager) : base(logManager, "link") { }

        public IGpoUtilityLinkCommand WithId(string gpoId) { AppendOption("id", gpoId); return this; }

        /// <summary>
        /// Link takes both /id and /ou, and they appear on the command line in the order the two
        /// setters are called.
        /// </summary>
        public IGpoUtilityLinkCommand WithOu(string ou) { AppendOption("ou", ou); return this; }
    }
}
