/*
 * Creates the installer's command objects, each bound to the caller's Windows Installer session,
 * and hands out a scope that turns off 64-bit filesystem redirection. The FlexDisk, Mongo shell,
 * mongodump and mongod commands take the Session directly. The mongorestore and sc commands come
 * from the custom-actions namespace and take an MsiSession built from the session handle's string
 * form.
 */
using System;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Installer.CustomActions;
using CustomActionCommands = ProfileUnity.Installer.CustomActions.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    /// <summary>
    /// Alternate way of instantiating commands.
    /// </summary>
    class CommandFactory
    {
        public IFlexDiskServiceCommand CreateFlexDiskServiceCommand(Microsoft.Deployment.WindowsInstaller.Session session, string prouPath)
        {
            return new FlexDiskServiceCommand(session, prouPath);
        }

        public IMongorestoreCommand CreateMongoRestoreCommand(Microsoft.Deployment.WindowsInstaller.Session session, string directoryToSearch)
        {
            // the restore and sc commands are 026's, run on the same installer session handle
            return new CustomActionCommands.MongoRestoreCommand(new MsiSession(session.Handle.ToString()), directoryToSearch);
        }

        public IMongodumpCommand CreateMongoDumpCommand(Microsoft.Deployment.WindowsInstaller.Session session, string directoryToSearch)
        {
            return new MongoDumpCommand(session, directoryToSearch);
        }

        /// <summary>
        /// Redirection is off from this call until the returned object is disposed, so use it in a
        /// using block.
        /// </summary>
        public IDisposable Disable64BitRedirection()
        {
            return new Disable64BitRedirectionTemporarily();
        }

        /// <summary>
        /// useLegacyShell only matters for the first MongoCommand created, because that command
        /// caches the chosen executable path statically.
        /// </summary>
        public IMongoCommand CreateMongoCommand(Microsoft.Deployment.WindowsInstaller.Session session, string directoryToSearch, bool useLegacyShell = false)
        {
            return new MongoCommand(session, directoryToSearch, useLegacyShell);
        }

        public CustomActionCommands.ScCommand CreateScCommand(Microsoft.Deployment.WindowsInstaller.Session session)
        {
            return new CustomActionCommands.ScCommand(new MsiSession(session.Handle.ToString()));
        }

        public IMongoDCommand CreateMongoDCommand(Microsoft.Deployment.WindowsInstaller.Session session, string directoryToSearch)
        {
            return new MongoDCommand(session, directoryToSearch);
        }
    }
}
