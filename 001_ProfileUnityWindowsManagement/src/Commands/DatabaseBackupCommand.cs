/*
 * Runs the backup tool found beside the host. Each setter appends one quoted name and value group
 * to the argument buffer and returns the same command, so options appear on the command line in
 * the order they were set.
 */
using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// The database backup tool that ships beside the host, with its "/name value" argument pairs.
    /// </summary>
    public class DatabaseBackupCommand : Command, IDatabaseBackupCommand
    {
        public const string FILENAME = "ProfileUnity.DatabaseBackup.exe";

        public DatabaseBackupCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand(Path.Combine(EnvironmentUtility.ExecutableDirectory, FILENAME));
        }

        public IDatabaseBackupCommand SetBackupPath(string path)
        {
            // The trailing space separates this pair from whatever is appended next.
            Arguments.Append($"/folder {QuoteArgument(path)} ");
            return this;
        }

        public IDatabaseBackupCommand SetCredentials(string username, string password)
        {
            Arguments.Append($"/username {QuoteArgument(username)} /password {QuoteArgument(password)} ");
            return this;
        }

        public IDatabaseBackupCommand SetCloudCredentials(string cloudCredentialId)
        {
            Arguments.Append($"/cloudId {QuoteArgument(cloudCredentialId)} ");
            return this;
        }

        /// <summary>
        /// Only a password in double quotes is masked, escaped quotes included: /password "a\"b"
        /// becomes /password "&lt;masked_pwd&gt;". The match ignores case.
        /// </summary>
        protected override string MaskedArguments =>
            Regex.Replace(base.MaskedArguments, @"(/password )(""(?:[^""\\]|\\.)*"")", "$1\"<masked_pwd>\"", RegexOptions.IgnoreCase);

        protected override void PreflightCheck()
        {
            base.PreflightCheck();
            // CheckForFile is reached only if the base checks return without throwing.
            CheckForFile();
        }
    }
}
