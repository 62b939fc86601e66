using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public;
using Session = Microsoft.Deployment.WindowsInstaller.Session;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    class MongoCommand : Command, IMongoCommand
    {
        /// <summary>
        /// Cached for all instances, so useLegacyShell only counts on the first construction. Later
        /// instances reuse whichever of mongo.exe or mongosh.exe was found first.
        /// </summary>
        private static string _file;
        public MongoCommand(Session session, string directoryToSearch, bool useLegacyShell = false) : base(session)
        {
            if(_file == null)
            {
                _file = SearchForCommand(useLegacyShell ? "mongo.exe" : "mongosh.exe", Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }

            SetCommand(_file);

        }

        /// <summary>
        /// Sets which database to use when running commands.
        /// </summary>
        /// <param name="databaseName">The database name</param>
        public IMongoCommand Use(string databaseName)
        {
            if (Utility.IsNotEmpty(databaseName))
            {
                Arguments.Append(Utility.F("{0} ", databaseName));
            }
            return this;
        }

        /// <summary>
        /// Use TLS connection options
        /// </summary>
        /// <param name="enable">Enable the TLS connection options for mongo</param>
        /// <param name="thumbPrint">The SSL certificate encoded in hex to authenticate the client to the mongod</param>
        public IMongoCommand UseTls(bool enable, string thumbPrint)
        {
            if (enable && !string.IsNullOrEmpty(thumbPrint))
            {
                // Adds TLS, the machine's FQDN as host, and certificate selection by thumbprint.
                // The thumbprint is quoted and a trailing space separates the next option.
                Arguments.Append("--tls " + 
                    "--host " + ProfileUnity.Public.Utility.EnvironmentUtility.Fqdn +
                    " --tlsCertificateSelector thumbprint=\"" + thumbPrint + "\" ");
            }
            return this;
        }

        /// <summary>
        /// Sets the username to use when connecting to mongo
        /// </summary>
        /// <param name="username">The username</param>
        public IMongoCommand MongoUsername(string username)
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
        public IMongoCommand MongoPassword(string password)
        {
            if (Utility.IsNotEmpty(password))
            {
                Arguments.Append(Utility.F("--password \"{0}\" ", password));
            }
            return this;
        }

        /// <summary>
        /// Sets the database to authenticate against. Defaults to the global database.
        /// </summary>
        /// <param name="authDb">The authentication database.</param>
        public IMongoCommand AuthenticationDb(string authDb)
        {
            if (Utility.IsNotEmpty(authDb))
            {
                Arguments.Append(Utility.F("--authenticationDatabase {0} ", authDb));
            }
            return this;
        }

        public IMongoCommand Evaluate(string evaluate)
        {
            if (Utility.IsNotEmpty(evaluate))
            {
                // The script is appended as given, so the caller supplies any quoting it needs.
                Arguments.Append(Utility.F("--quiet --eval {0} ", evaluate));
            }
            return this;
        }

        /// <summary>
        /// The script goes to the shell on standard input rather than the command line; run it with
        /// ExpectOutput().
        /// </summary>
        public IMongoCommand EvaluateFromStdin(string script)
        {
            StandardInputPayload = ProfileUnity.Public.Utility.ProcessStandardInput.WrapMongoScript(script);
            Arguments.Append("--quiet ");
            return this;
        }

        /// <summary>
        /// Masks the --username and --password values, plus user and password literals inside
        /// scripts. For example, "{user:'bob',pwd:'x'}" logs as
        /// "{user:'&lt;masked_user&gt;',pwd:'&lt;masked_pwd&gt;'}".
        /// </summary>
        protected override string MaskedArguments => 
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(base.MaskedArguments, @"(--username )(\S*)", "$1<masked_user>", RegexOptions.IgnoreCase),
                            @"(--password \"")(.*)(\"" )", "$1<masked_pwd>$3", RegexOptions.IgnoreCase),
                        @"(db.dropUser\(')(.*)('\))", "$1<masked_user>$3", RegexOptions.IgnoreCase),
                    @"(user:')([^']*)(')", "$1<masked_user>$3", RegexOptions.IgnoreCase),
                @"(pwd:')([^']*)(')", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);

        /// <summary>
        /// Regex for cleaning shell output.
        /// </summary>
        private static readonly Regex _mongoOutputRegex = new Regex(@"([{\[]{1})([\s\w\W]*)([}\]]{1})");

        /// <summary>
        /// Based on command type, remove unwanted/superfluous content from the output.
        /// </summary>
        protected override string CleanOutput(string output)
        {
            // Output with no brackets is left unchanged.
            var match = _mongoOutputRegex.Match(output);
            output = match.Success ? match.Value : output;

            //Cursor outputs have wrapped timestamps and dates that will not parse in unit tests. 
            //These manipulations strip out the wrappers.
            output = Regex.Replace(output, @"(ISODate\()(.*)(\))", "$2");
            // Example: "Timestamp({ t: 5, i: 1 })" becomes "5".
            output = Regex.Replace(output, @"(Timestamp\({ ?t\: ?)(\d*)(.*\))", "$2");

            //This erlang outputs are wrapped as well
            output = Regex.Replace(output, @"(Timestamp\()(\d*)(.*\))", "$2");

            //This helps parse the shell output for arbitrary objects
            output = Regex.Replace(output, @"(NumberLong\()(.*)(\))", "$2");
            // Quotes inside are kept, so ObjectId("ab12") becomes "ab12" with its quotes.
            output = Regex.Replace(output, @"(ObjectId\()(.*)(\))", "$2");
            output = Regex.Replace(output, @"(Long\(\"")(.*)(\""\))", "$2");
            output = Regex.Replace(output, @"(Long\(')(.*)('\))", "$2");
            // The base64 text is wrapped in single quotes so it stays a string value.
            output = Regex.Replace(output, @"(Binary\.createFromBase64\(\"")(.*)(\""\,.*\))", "'$2'");
            output = Regex.Replace(output, @"(Binary\.createFromBase64\(')(.*)('\,.*\))", "'$2'");
            // Only a one-digit subtype is matched, so BinData(0,"QQ==") becomes "QQ==" with its
            // quotes.
            output = Regex.Replace(output, @"(BinData\()\d{1},(.*)\)", "$2");
            return output;
        }
    }
}
