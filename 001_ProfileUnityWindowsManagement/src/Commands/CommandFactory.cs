/*
 * Builds a fresh command object for each of the host's system tools, and hands each one the log
 * manager given to the constructor. Every Create method returns a new instance, so arguments
 * appended to one command never leak into another. Tools that live beside the host are given the
 * executable directory or a data folder location. Disable64BitRedirection returns a scope that
 * keeps file-system redirection off until it is disposed.
 */
using System;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Commands.GpoUtility;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Commands.GpoUtility;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// Creates a new, unconfigured command for each supported system tool.
    /// </summary>
    public class CommandFactory : ICommandFactory
    {
        /// <summary>
        /// Every command this factory creates shares this log manager, which is stored as given
        /// with no null check.
        /// </summary>
        private readonly ILogManager _logManager;

        public CommandFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public ICommand CreateCustomCommand(string filename) => new CustomCommand(_logManager, filename);

        public IDismCommand CreateDismCommand() => new DismCommand(_logManager);

        /// <summary>
        /// The executable directory is passed on each call, but the command keeps the first path it
        /// finds in a static field, so later calls reuse that path.
        /// </summary>
        public IFlexDiskServiceCommand CreateFlexDiskServiceCommand() => new FlexDiskServiceCommand(_logManager, EnvironmentUtility.ExecutableDirectory);

        public IGpoUtilityCommand CreateGpoUtilityCommand() => new GpoUtilityCommand(_logManager);

        public ILnkReadCommand CreateLnkReadCommand() => new LnkReadCommand(_logManager);

        public IMongoCommand CreateMongoCommand(string databaseFolderLocation) => new MongoCommand(_logManager, databaseFolderLocation);

        public IMongodumpCommand CreateMongodumpCommand(string databaseFolderLocation) => new MongoDumpCommand(_logManager, databaseFolderLocation);

        public IMongorestoreCommand CreateMongorestoreCommand(string databaseFolderLocation) => new MongoRestoreCommand(_logManager, databaseFolderLocation);

        public INetshCommand CreateNetshCommand() => new NetshCommand(_logManager);

        public ICertUtilCommand CreateCertUtilCommand() => new CertUtilCommand(_logManager);

        public IPkgmgrCommand CreatePkgmgrCommand() => new PkgmgrCommand(_logManager);

        public IDatabaseBackupCommand CreateDesktopBackupCommand() => new DatabaseBackupCommand(_logManager);

        /// <summary>
        /// searchForFile is passed straight through to the command; false is used when the caller
        /// leaves it out.
        /// </summary>
        public IRabbitmqServiceCommand CreateRabbitmqServiceCommand(bool searchForFile = false) => new RabbitmqServiceCommand(_logManager, searchForFile);

        public IRabbitmqctlCommand CreateRabbitmqctlCommand(bool searchForFile = false) => new RabbitmqctlCommand(_logManager, searchForFile);

        public IScCommand CreateScCommand() => new ScCommand(_logManager);

        /// <summary>
        /// Redirection stays off for the calling thread until the returned object is disposed, so
        /// wrap only the launch in a using block.
        /// </summary>
        public IDisposable Disable64BitRedirection() => new Disable64BitRedirectionTemporarily();
    }
}
