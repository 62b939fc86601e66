using System;
using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    /// The class used when calling the MongoDump command.
    /// </summary>
    public class MongoDumpCommand : Command, IMongodumpCommand
    {
        /// <summary>
        /// Static per class, so the mongodump.exe found by the first constructor serves every later
        /// instance, whatever directoryToSearch they pass.
        /// </summary>
        private static string _file;

        /// <summary>
        /// Initializes a new instance of the <see cref="MongoDumpCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="directoryToSearch">The directory in which to search.</param>
        public MongoDumpCommand(MsiSession session, string directoryToSearch) : base(session)
        {
            if (_file == null)
            {
                _file = SearchForCommand(
                    "mongodump.exe",
                    Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }
            SetCommand(_file);
        }

        /// <summary>
        /// Specify the name of the host to connect to. Mongodump assumes that the mongod is running on the default port (27017).
        /// </summary>
        /// <param name="address">The name of the host running MongoDB</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand Address(string address)
        {
            // Skipped when empty, which leaves the tool's own default host.
            if(Utility.IsNotEmpty(address))
                Arguments.Append(Utility.F("--host {0} ", address));
            
            return this;
        }

        /// <summary>
        /// Specify the port number of the target mongod instance.
        /// </summary>
        /// <param name="port">The port number</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand Port(int port)
        {
            // Always appended, even for 0, so call this only when a port is wanted.
            Arguments.Append(Utility.F("--port {0} ", port));

            return this;
        }

        /// <summary>
        /// Specify the database to backup (disabled by default).
        /// </summary>
        /// <param name="database">Name of the database.</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand Database(string database)
        {
            if (Utility.IsNotEmpty(database))
                Arguments.Append(Utility.F("--db {0} ", database));

            return this;
        }

        /// <summary>
        /// Sets the mongo username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand MongoUsername(string username)
        {
            if (Utility.IsNotEmpty(username))
                Arguments.Append(Utility.F("--username {0} ", username));

            return this;
        }

        /// <summary>
        /// Sets the mongo password.
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand MongoPassword(string password)
        {
            // Sent on the command line in double quotes, so a password containing a double quote
            // breaks that quoting. MaskedArguments keeps it out of logs.
            if (Utility.IsNotEmpty(password))
                Arguments.Append(Utility.F("--password \"{0}\" ", password));

            return this;
        }

        /// <summary>
        /// Sets the mongo authentication database.
        /// </summary>
        /// <param name="authDb">The authentication database</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand AuthenticationDb(string authDb)
        {
            if (Utility.IsNotEmpty(authDb))
                Arguments.Append(Utility.F("--authenticationDatabase {0} ", authDb));

            return this;
        }

        /// <summary>
        /// Sets the mongo output directory.
        /// </summary>
        /// <param name="outputDirectory">The output directory.</param>
        /// <returns>A <see cref="IMongodumpCommand"/> object with the result.</returns>
        public IMongodumpCommand OutputDirectory(string outputDirectory)
        {
            // Quoted so that a path with spaces stays one argument.
            if (Utility.IsNotEmpty(outputDirectory))
                Arguments.Append(Utility.F("--out \"{0}\" ", outputDirectory));

            return this;
        }

        #region Masking

        /// <summary>
        /// Gets the masked arguments. This will replace the password and logon user with *'s.
        /// </summary>
        /// <value>
        /// The masked arguments.
        /// </value>
        protected override string MaskedArguments
        {
            get
            {
                // Example: --username admin --password "pw" is logged as --username <masked_user>
                // --password "<masked_pwd>".
                string retval = Regex.Replace(base.MaskedArguments, @"(--username )(\S*)", "$1<masked_user>", RegexOptions.IgnoreCase);
                retval = Regex.Replace(retval, @"(--password \"")(.*)(\"" )", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);
                return retval;
            }
        }

        #endregion


        /// <summary>
        /// Mongodump produces real errors which can be spotted by the word "Failed:".
        /// </summary>
        /// <param name="outputString">The string that is the standard output of the command.</param>
        /// <param name="errorString">The string that is the standard error of the command.</param>
        protected override void ParseOutputForException(string outputString, string errorString)
        {
            // Replaces the base check rather than extending it. Only stderr containing the
            // case-sensitive "Failed:" throws; other stderr text and all of stdout are ignored.
            if (Utility.IsNotEmpty(errorString) && errorString.Contains("Failed:"))
            {
                throw new Exception(errorString);
            }
        }

        /// <summary>
        /// Performs the pre-flight check. 
        /// Check for file existance.
        /// </summary>
        protected override void PreflightCheck()
        {
            base.PreflightCheck();

            // Runs after the base check and fails before the process starts when the search found
            // no existing file.
            if (!File.Exists(Filename))
                throw new FileNotFoundException(Utility.F("File not found: {0}", Filename));
        }
    }
}
