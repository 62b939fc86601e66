using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using ProfileUnity.Public;
using Session = Microsoft.Deployment.WindowsInstaller.Session;
using System;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    public class MongoDumpCommand : Command, IMongodumpCommand
    {
        /// <summary>
        /// Cached for all instances, so only the first directoryToSearch is used.
        /// </summary>
        private static string _file;

        public MongoDumpCommand(Session session, string directoryToSearch) : base(session)
        {
            if (_file == null)
            {
                _file = SearchForCommand("mongodump.exe", Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }

            SetCommand(_file);
        }

        /// <summary>
        /// Sets the address to use when connecting to mongo
        /// </summary>
        /// <param name="address">The IP Address or resolvable host address</param>
        public IMongodumpCommand Address(string address)
        {
            if (Utility.IsNotEmpty(address))
            {
                Arguments.Append(Utility.F("--host {0} ", address));
            }
            return this;
        }

        /// <summary>
        /// Sets the port to use when connecting to mongo
        /// </summary>
        /// <param name="port">The port to use</param>
        public IMongodumpCommand Port(int port)
        {
            // Always appended, with no range check, so a 0 is passed to the tool as it is.
            Arguments.Append(Utility.F("--port {0} ", port));

            return this;
        }

        /// <summary>
        /// Sets the database to use when connecting to mongo
        /// </summary>
        /// <param name="database">The database name</param>
        public IMongodumpCommand Database(string database)
        {
            if (Utility.IsNotEmpty(database))
            {
                Arguments.Append(Utility.F("--db {0} ", database));
            }
            return this;
        }

        /// <summary>
        /// Sets the username to use when connecting to mongo
        /// </summary>
        /// <param name="username">The username</param>
        public IMongodumpCommand MongoUsername(string username)
        {
            if (Utility.IsNotEmpty(username))
            {
                Arguments.Append(Utility.F("--username {0} ", username));
            }
            return this;
        }

        /// <summary>
        /// Sets the password to use when connecting to mongo
        /// </summary>
        /// <param name="password">The password</param>
        public IMongodumpCommand MongoPassword(string password)
        {
            if (Utility.IsNotEmpty(password))
            {
                // The quotes keep a password with spaces as one argument. MaskedArguments relies
                // on the closing quote followed by a space.
                Arguments.Append(Utility.F("--password \"{0}\" ", password));
            }
            return this;
        }

        /// <summary>
        /// Sets the database to authenticate against. Defaults to the global database.
        /// </summary>
        /// <param name="authDb">The authentication database.</param>
        public IMongodumpCommand AuthenticationDb(string authDb)
        {
            if (Utility.IsNotEmpty(authDb))
            {
                Arguments.Append(Utility.F("--authenticationDatabase {0} ", authDb));
            }

            return this;
        }

        /// <summary>
        /// Sets the directory to write the dump to.
        /// </summary>
        /// <param name="outputDirectory">The output directory.</param>
        public IMongodumpCommand OutputDirectory(string outputDirectory)
        {
            if (Utility.IsNotEmpty(outputDirectory))
            {
                // Quoted so an output path with spaces stays one argument.
                Arguments.Append(Utility.F("--out \"{0}\" ", outputDirectory));
            }
            return this;
        }

        /// <summary>
        /// Masked arguments for firing mongodump.
        /// </summary>
        protected override string MaskedArguments =>
            Regex.Replace(
                Regex.Replace(base.MaskedArguments, @"(--username )(\S*)", "$1<masked_user>", RegexOptions.IgnoreCase),
            @"(--password \"")(.*)(\"" )", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);

        protected override void ParseOutputForException(string outputString, string errorString)
        {
            // Text on stderr without "Failed:" is logged but does not fail the run.
            if (Utility.IsNotEmpty(errorString) && errorString.Contains("Failed:"))
            {
                throw new Exception(errorString);
            }
        }

        protected override void PreflightCheck()
        {
            base.PreflightCheck();

            // A file check is needed because SearchForCommand returns the bare name when it finds
            // nothing, and that would otherwise pass the base check.
            if (!File.Exists(Filename))
            {
                throw new FileNotFoundException(Utility.F("File not found: {0}", Filename));
            }
        }
    }
}
