/*
 * Hands out one typed command builder per tool, plus a generic one by filename; callers configure
 * it, call Run and then dispose it.
 */
using ProfileUnity.Public.Interfaces.Commands.GpoUtility;
using System;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICommandFactory
    {
        ICommand CreateCustomCommand(string filename);

        IDismCommand CreateDismCommand();

        IFlexDiskServiceCommand CreateFlexDiskServiceCommand();

        IGpoUtilityCommand CreateGpoUtilityCommand();

        ILnkReadCommand CreateLnkReadCommand();

        /// <summary>
        /// Each of the three Mongo tool builders needs the database folder location up front.
        /// </summary>
        IMongoCommand CreateMongoCommand(string databaseFolderLocation);

        IMongodumpCommand CreateMongodumpCommand(string databaseFolderLocation);

        IMongorestoreCommand CreateMongorestoreCommand(string databaseFolderLocation);

        INetshCommand CreateNetshCommand();

        ICertUtilCommand CreateCertUtilCommand();

        IPkgmgrCommand CreatePkgmgrCommand();

        IDatabaseBackupCommand CreateDesktopBackupCommand();

        /// <summary>
        /// searchForFile defaults to false for both RabbitMQ builders.
        /// </summary>
        IRabbitmqServiceCommand CreateRabbitmqServiceCommand(bool searchForFile = false);

        IRabbitmqctlCommand CreateRabbitmqctlCommand(bool searchForFile = false);

        IScCommand CreateScCommand();

        /// <summary>
        /// The returned IDisposable scopes the redirection change, so wrap the affected work in a
        /// using block.
        /// </summary>
        IDisposable Disable64BitRedirection();
    }
}
