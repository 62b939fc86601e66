/*
 * Deploys files to a remote location: either a byte array from the caller, or the contents of the
 * client-tools.zip archive that sits beside the executable. The byte-array overload checks for an
 * existing file and a resolvable directory, then passes the bytes, username, password and domain
 * to the file manager. The archive overloads first confirm the zip exists and extract it into a
 * temporary directory. They then either copy that directory to a remote path with credentials, or
 * upload its files one at a time through the cloud manager with a CloudCredential. Overloads
 * without an overwrite flag forward with overwrite set to true.
 */
using System.IO;
using System.Security;
using ProfileUnity.Legacy.Exceptions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.ClientTool;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Legacy.ClientTool
{
    public class LegacyClientToolManager : IClientToolManager
    {
        private readonly ICompressionManager _compressionManager;
        private readonly IFileManager _fileManager;
        private readonly ILogManager _logManager;
        private readonly ICloudManager _cloudManager;
        /// <summary>
        /// Fixed at construction to client-tools.zip in the executable's directory, and both
        /// tool-deploying paths read only this location, so the archive must already be there when
        /// Deploy is called.
        /// </summary>
        private readonly string _localLegacyToolsLocation = Path.Combine(EnvironmentUtility.ExecutableDirectory, "client-tools.zip");

        /// <summary>
        /// Stores the collaborators as given without checks, so a null one fails only when a Deploy
        /// overload first uses it.
        /// </summary>
        public LegacyClientToolManager(ICompressionManager compressionManager,
            IFileManager fileManager, ILogManager logManager, ICloudManager cloudManager)
        {
            _compressionManager = compressionManager;
            _fileManager = fileManager;
            _logManager = logManager;
            _cloudManager = cloudManager;
        }

        /// <summary>
        /// Forwards with overwrite true, so an existing remote file is replaced rather than
        /// rejected.
        /// </summary>
        public void Deploy(byte[] bytes, string remoteFullPath, string username, SecureString password, string domain)
        {
            Deploy(bytes, remoteFullPath, username, password, domain, true);
        }

        public void Deploy(byte[] bytes, string remoteFullPath, string username, SecureString password, string domain, bool overwrite)
        {
            // Runs only when overwrite is false, and calls File.Exists on the remote path under
            // the current process identity, before the supplied credentials are used.
            if (!overwrite && File.Exists(remoteFullPath))
                throw new OverwriteFileException("File already exists: '{0}'".F(remoteFullPath));

            _logManager.Info("Deploying file to remote path '{0}'.", remoteFullPath);

            // Path.GetDirectoryName returns null for a root such as C:\, so a path with no parent
            // folder is rejected before any copy is attempted.
            if (Path.GetDirectoryName(remoteFullPath) == null)
                throw new DirectoryNotFoundException("Could not determine remote directory from '{0}'".F(remoteFullPath));

            _fileManager.CopyToRemote(bytes, remoteFullPath, username, password, domain, overwrite);

            _logManager.Info("Deployed file to remote path '{0}'.", remoteFullPath);
        }

        public void Deploy(string remotePath, string username, SecureString password, string domain)
        {
            Deploy(remotePath, username, password, domain, true);
        }

        /// <summary>
        /// The archive checks run first, so a missing zip throws LegacyException before any
        /// temporary directory is created.
        /// </summary>
        public void Deploy(string remotePath, string username, SecureString password, string domain, bool overwrite)
        {
            _logManager.Info("Deploying legacy client tools to remote path '{0}'.", remotePath);

            if (Path.GetFileName(_localLegacyToolsLocation).IsEmpty())
                throw new LegacyException("Local client tools filename is null or blank.");

            if (!File.Exists(_localLegacyToolsLocation))
                throw new LegacyException("Local client tools do not exist locally.");

            _logManager.Debug("Legacy tools found.");

            // The using block disposes the temporary directory once the copy ends, including when
            // extraction or the copy throws.
            using (var tempDirectory = new DisposableDirectory())
            {
                /* extract the local tool to a temp directory */
                _compressionManager.DecompressAllFiles(_localLegacyToolsLocation, tempDirectory.FullName);

                _logManager.Debug("Successfully decompressed tools locally.");

                //// put the tools to the remote location.
                _fileManager.CopyToRemote(tempDirectory.FullName, remotePath, username, password, domain, overwrite);

                _logManager.Info("Deployed legacy client tools to remote path '{0}'.", remotePath);
            }
        }

        /// <summary>
        /// Uses the same archive checks and extraction as the credential-based overload, but sends
        /// the extracted files to cloud storage instead of copying the directory.
        /// </summary>
        public void Deploy(string path, CloudCredential cloudCredentials, bool overwriteFileOnDeployment)
        {
            _logManager.Info("Deploying legacy client tools to remote path '{0}'.", path);

            if (Path.GetFileName(_localLegacyToolsLocation).IsEmpty())
                throw new LegacyException("Local client tools filename is null or blank.");

            if (!File.Exists(_localLegacyToolsLocation))
                throw new LegacyException("Local client tools do not exist locally.");

            _logManager.Debug("Legacy tools found.");

            using (var tempDirectory = new DisposableDirectory())
            {
                /* extract the local tool to a temp directory */
                _compressionManager.DecompressAllFiles(_localLegacyToolsLocation, tempDirectory.FullName);

                _logManager.Debug("Successfully decompressed tools locally.");

                //// put the tools to the remote location.
                var dir = new DirectoryInfo(tempDirectory.FullName);
                // GetFiles without options lists only the top level of the temporary directory, so
                // files in subfolders of the archive are not uploaded, and each uploaded file
                // keeps its own name under path.
                foreach (FileInfo fileInfoObj in dir.GetFiles())
                {
                    _cloudManager.FileUpload(cloudCredentials, path, fileInfoObj.Name, fileInfoObj.FullName, overwriteFileOnDeployment, "");
                }

                _logManager.Info("Deployed legacy client tools to remote path '{0}'.", path);
            }
        }
    }
}
