/*
 * Gives the console file access on this machine and on remote shares, plus parsers for the file
 * kinds it imports. Both CopyToRemote overloads funnel into WriteRemote. WriteRemote, like
 * DeleteRemote, opens a connection to the target's directory with the caller's credentials for the
 * length of the operation and turns failures into file-specific exceptions. The parse methods hand
 * off to RegistryFile, PrinterInstallFile, a lnk-reading command or the administrative template
 * manager, which also does every template model conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;
using ProfileUnity.Public.Interfaces.FileSystem.Shortcut;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.Public.Interfaces.WindowsManagement;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.WindowsManagement.Utility;

namespace ProfileUnity.WindowsManagement.FileSystem
{
    /// <summary>
    /// Files on this machine and on shares: browsing, copying to and deleting from a share under
    /// given credentials, and reading the file kinds the console imports.
    /// </summary>
    public class WindowsFileManager : IFileManager
    {
        private readonly IAdministrativeTemplateManager _administrativeTemplateManager;
        private readonly ICommandFactory _commandFactory;
        private readonly ILogManager _logManager;
        private readonly INetworkConnectionFactory _networkConnectionFactory;

        public WindowsFileManager(ILogManager logManager, ICommandFactory commandFactory, INetworkConnectionFactory networkConnectionFactory,
            IAdministrativeTemplateManager administrativeTemplateManager)
        {
            _logManager = logManager;
            _commandFactory = commandFactory;
            _networkConnectionFactory = networkConnectionFactory;
            _administrativeTemplateManager = administrativeTemplateManager;
        }

        public IList<FileSystemInfo> Browse(string path, bool directoriesOnly, string searchPattern)
        {
            return FileBrowser.Browse(path, directoriesOnly, searchPattern);
        }

        public void CopyToRemote(byte[] bytes, string remotePath, string username, SecureString password, string domain, bool overwrite = false)
        {
            // The byte overload writes the whole array in one call. When overwrite is set, it
            // replaces an existing file.
            WriteRemote(remotePath, username, password, domain, overwrite, () => File.WriteAllBytes(remotePath, bytes));
        }

        public void CopyToRemote(string targetPath, string remotePath, string username, SecureString password, string domain, bool overwrite = false)
        {
            // overwrite is also passed to File.Copy. With it false, both the existence check in
            // WriteRemote and File.Copy refuse an existing target.
            WriteRemote(remotePath, username, password, domain, overwrite, () => File.Copy(targetPath, remotePath, overwrite));
        }

        /// <summary>
        /// An existing file is kept unless overwrite is set; that case raises
        /// OverwriteFileException so callers can tell it from a failed write.
        /// </summary>
        private void WriteRemote(string remotePath, string username, SecureString password, string domain, bool overwrite, Action write)
        {
            // The object from the connection factory is disposed when the block exits, by return
            // or by exception, so it lives only for this write. The directory name of
            // \\server\share\a.txt is \\server\share.
            using (_networkConnectionFactory.Create(System.IO.Path.GetDirectoryName(remotePath), username, password, domain))
            {
                // This check sits outside the try, so OverwriteFileException reaches the caller as
                // it is instead of being wrapped.
                if (File.Exists(remotePath) && !overwrite)
                    throw new OverwriteFileException("The file {0} already exists.".F(remotePath));
                try
                {
                    write();
                    _logManager.Info("Wrote {0}.", remotePath);
                }
                catch (Exception e)
                {
                    _logManager.Error(e, "Could not write {0}.", remotePath);
                    // The original exception is only logged. The caller receives a
                    // CannotWriteFileException that carries the path alone.
                    throw new CannotWriteFileException(remotePath);
                }
            }
        }

        public void DeleteRemote(string remotePath, string username, SecureString password, string domain)
        {
            using (_networkConnectionFactory.Create(System.IO.Path.GetDirectoryName(remotePath), username, password, domain))
            {
                try
                {
                    // A file that does not exist counts as deleted. No exception is raised, and
                    // the Deleted line is still logged.
                    if (File.Exists(remotePath))
                        File.Delete(remotePath);
                    _logManager.Info("Deleted {0}.", remotePath);
                }
                catch (Exception e)
                {
                    _logManager.Error(e, "Could not delete {0}.", remotePath);
                    // A failure from Exists or Delete is logged with its exception and replaced by
                    // a CannotDeleteFileException that carries only the path.
                    throw new CannotDeleteFileException(remotePath);
                }
            }
        }

        public AdministrativeTemplateClientSide AdministrativeTemplateToClientSide(AdministrativeTemplate template)
        {
            return _administrativeTemplateManager.ToClientSideModel(template);
        }

        public AdministrativeTemplateServerSide AdministrativeTemplateToServerSide(AdministrativeTemplate template)
        {
            return _administrativeTemplateManager.ToServerSideModel(template);
        }

        public AdministrativeTemplateClientSide ServerSideTemplateToClientSide(AdministrativeTemplateServerSide administrativeTemplateServerSide)
        {
            return _administrativeTemplateManager.ToClientSideModel(administrativeTemplateServerSide);
        }

        public AdministrativeTemplateServerSide ParseAdmxAndAdmlFileServerSide(string admxFileNameAndPath, string admlFileNameAndPath, string gpoId)
        {
            return _administrativeTemplateManager.Import(admxFileNameAndPath, admlFileNameAndPath, gpoId);
        }

        public AdministrativeTemplateClientSide ParseAdmxAndAdmlFile(string admxFileNameAndPath, string admlFileNameAndPath, string gpoId)
        {
            // Client-side parsing is the server-side import followed by the manager's conversion,
            // so both paths share one import.
            return _administrativeTemplateManager.ToClientSideModel(ParseAdmxAndAdmlFileServerSide(admxFileNameAndPath, admlFileNameAndPath, gpoId));
        }

        public IRegistryFile ParseRegistryFile(string fullpath)
        {
            var registryFile = RegistryFile.Parse(File.ReadAllBytes(fullpath));
            // Only this overload records the source path in File. The byte overloads leave File
            // unset.
            registryFile.File = fullpath;
            return registryFile;
        }

        public IRegistryFile ParseRegistryFile(byte[] bytes)
        {
            return RegistryFile.Parse(bytes);
        }

        public IShortcutFile ParseShortcutFile(string fullpath)
        {
            // Reads the shortcut by running the lnk-read command, which must produce output, and
            // deserializing that output as ShortcutFile JSON.
            return _commandFactory.CreateLnkReadCommand()
                                  .LnkFullPath(fullpath)
                                  .ExpectOutput()
                                  .Run()
                                  .ParseJson<ShortcutFile>();
        }

        public IPrinterInstallFile ParsePrinterInstallFile(byte[] bytes)
        {
            return PrinterInstallFile.Parse(bytes);
        }
    }
}
