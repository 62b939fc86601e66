using System;
using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    ///     The class used when calling the Mongo command.
    /// </summary>
    internal class MongoCommand : Command, IMongoCommand
    {
        /// <summary>
        /// Static, so the first constructor call fixes the executable for the process. Later calls
        /// with another useLegacyShell value or directory still get that first file.
        /// </summary>
        private static string _file;

        /// <summary>
        /// Standard input carries one payload only. This flag and the next make password-on-stdin
        /// and script-on-stdin exclusive; whichever is set second throws.
        /// </summary>
        private bool _passwordOnStandardInput;

        private bool _scriptOnStandardInput;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MongoCommand" /> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="directoryToSearch">The directory in which to search.</param>
        /// <param name="useLegacyShell">When true, resolve the legacy <c>mongo.exe</c> instead of <c>mongosh.exe</c>.</param>
        public MongoCommand(MsiSession session, string directoryToSearch, bool useLegacyShell = false) : base(session)
        {
            if (_file == null)
            {
                _file = SearchForCommand(
                    useLegacyShell ? "mongo.exe" : "mongosh.exe",
                    Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }
            SetCommand(_file);
        }

        /// <summary>
        ///     Sets the mongo database
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public IMongoCommand Use(string databaseName)
        {
            // Appended as a bare positional token, so it lands wherever this call falls in the
            // chain.
            if (Utility.IsNotEmpty(databaseName))
                Arguments.Append(Utility.F("{0} ", databaseName));

            return this;
        }

        /// <summary>
        /// Appends mongosh TLS flags when TLS is enabled: <c>--tls</c> with <c>--host</c> for the FQDN and
        /// <c>--tlsCertificateSelector thumbprint=...</c> for the local cert.
        /// </summary>
        /// <param name="enable">When true, TLS flags are appended.</param>
        /// <param name="thumbPrint">The local cert thumbprint. When empty, no flags are added.</param>
        /// <returns>A <see cref="IMongoCommand" /> object with the result.</returns>
        public IMongoCommand UseTls(bool enable, string thumbPrint)
        {
            // Both conditions are required. With TLS on but no thumbprint, nothing is added and
            // the shell gets no TLS flags.
            if (enable && !string.IsNullOrEmpty(thumbPrint))
                Arguments.Append($"--tls --host {ProfileUnity.Public.Utility.EnvironmentUtility.Fqdn} --tlsCertificateSelector thumbprint=\"{thumbPrint}\" ");
            return this;
        }

        /// <summary>
        ///     Sets the mongo username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public IMongoCommand MongoUsername(string username)
        {
            if (Utility.IsNotEmpty(username))
                Arguments.Append(Utility.F("--username {0} ", username));

            return this;
        }

        /// <summary>
        ///     Sets the mongo password.
        /// </summary>
        /// <remarks>
        ///     When the shell reads the password from standard input, it is delivered through
        ///     <see cref="ICommand.StandardInputPayload" />. See
        ///     <see cref="ProfileUnity.Public.Utility.ProcessStandardInput" />.
        /// </remarks>
        /// <param name="password">The password.</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public IMongoCommand MongoPassword(string password)
        {
            if (Utility.IsNotEmpty(password))
            {
                // The route depends on the resolved executable name. On the command-line route the
                // password is quoted, and only MaskedArguments keeps it out of logs.
                if (ProfileUnity.Public.Utility.ProcessStandardInput.ShellReadsPasswordFromStdin(Filename))
                {
                    if (_scriptOnStandardInput)
                        throw new System.InvalidOperationException("MongoPassword and EvaluateFromStdin cannot share standard input.");
                    StandardInputPayload = password;
                    // BuildArguments reads this flag to decide whether to call InsertBarePassword.
                    _passwordOnStandardInput = true;
                }
                else
                    Arguments.Append(Utility.F("--password \"{0}\" ", password));
            }

            return this;
        }

        /// <summary>
        ///     Sets the mongo authentication database.
        /// </summary>
        /// <param name="authDb">The authentication database</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public IMongoCommand AuthenticationDb(string authDb)
        {
            if (Utility.IsNotEmpty(authDb))
                Arguments.Append(Utility.F("--authenticationDatabase {0} ", authDb));

            return this;
        }

        /// <summary>
        ///     Sets the mongo evaluate command.
        /// </summary>
        /// <param name="evaluate">The evaluate command.</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public IMongoCommand Evaluate(string evaluate)
        {
            if (Utility.IsNotEmpty(evaluate))
                Arguments.Append(Utility.F("--quiet --eval {0} ", evaluate));

            return this;
        }

        /// <summary>
        ///     Routes a multi-line script via stdin rather than repeating <c>--eval</c>.
        /// </summary>
        /// <remarks>
        ///     See <see cref="ProfileUnity.Public.Utility.ProcessStandardInput" />.
        /// </remarks>
        /// <param name="script">The script text to route via standard input.</param>
        /// <returns>A <see cref="IMongoCommand" /> object with the result.</returns>
        public IMongoCommand EvaluateFromStdin(string script)
        {
            if (_passwordOnStandardInput)
                throw new System.InvalidOperationException("MongoPassword and EvaluateFromStdin cannot share standard input.");
            // Any earlier payload is replaced; the check above ensures it was not a password.
            StandardInputPayload = ProfileUnity.Public.Utility.ProcessStandardInput.WrapMongoScript(script);
            _scriptOnStandardInput = true;
            // --quiet is shared; --eval is deliberately omitted so the script is read from stdin.
            Arguments.Append("--quiet ");
            return this;
        }

        /// <summary>
        /// Inserts the bare password into the arguments when it is delivered via standard input.
        /// </summary>
        /// <returns>The arguments string.</returns>
        protected override string BuildArguments()
        {
            string args = base.BuildArguments();
            // Without a password on stdin, the base arguments go out unchanged.
            if (!_passwordOnStandardInput)
                return args;
            return ProfileUnity.Public.Utility.ProcessStandardInput.InsertBarePassword(args);
        }

        /// <summary>
        /// Resolves failure output; a script routed via stdin may write its errors to stdout.
        /// </summary>
        /// <param name="rawOutput">The captured standard output.</param>
        /// <param name="rawError">The captured standard error.</param>
        /// <returns>The error text to evaluate.</returns>
        protected override string ResolveError(string rawOutput, string rawError)
        {
            if (!_scriptOnStandardInput)
                return rawError;
            // Only a script fed through stdin needs stdout taken into account as error text.
            return ProfileUnity.Public.Utility.ProcessStandardInput.ResolveMongoScriptError(rawOutput, rawError);
        }

        #region Masking

        /// <summary>
        ///     Gets the masked arguments. This will replace the password and logon user with *'s.
        /// </summary>
        /// <value>
        ///     The masked arguments.
        /// </value>
        protected override string MaskedArguments
        {
            get
            {
                // Example: --username admin --password "pw" is logged as --username <masked_user>
                // --password "<masked_pwd>".
                string retval = Regex.Replace(base.MaskedArguments, @"(--username )(\S*)", "$1<masked_user>", RegexOptions.IgnoreCase);
                // The match is greedy: it masks from the quote after --password up to the last
                // quote-space on the line, so a password containing '" ' is still covered.
                retval = Regex.Replace(retval, @"(--password \"")(.*)(\"" )", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);
                retval = Regex.Replace(retval, @"(db.dropUser\(')(.*)('\))", "$1<masked_user>$3", RegexOptions.IgnoreCase);
                // Covers script text such as {user:'app',pwd:'x'}. A space after the colon, or
                // double quotes around the value, are not matched.
                retval = Regex.Replace(retval, @"(user:')([^']*)(')", "$1<masked_user>$3", RegexOptions.IgnoreCase);
                retval = Regex.Replace(retval, @"(pwd:')([^']*)(')", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);
                return retval;
            }
        }

        #endregion

        #region OutputManipulation

        private static readonly Regex _mongoOutputRegex = new Regex(@"([{\[]{1})([\s\w\W]*)([}\]]{1})");

        protected override string CleanOutput(string output)
        {
            // Extract object
            Match match = _mongoOutputRegex.Match(output);
            // The match is greedy from the first '{' or '[' to the last '}' or ']', dropping any
            // text around the document. Output with neither is kept whole.
            output = match.Success ? match.Value : output;

            // Remove type wrappers
            output = Regex.Replace(output, @"(ISODate\()(.*)(\))", @"$2"); // ISODate
            // Must run before the old-format pattern, which would otherwise match "Timestamp("
            // with no digits and erase the whole wrapper. Example: Timestamp({ t: 1700000000, i: 1
            // }) becomes 1700000000.
            output = Regex.Replace(output, @"(Timestamp\({ ?t\: ?)(\d*)(.*\))", @"$2"); // Timestamp new format
            output = Regex.Replace(output, @"(Timestamp\()(\d*)(.*\))", @"$2"); // Timestamp old format
            // Must run before the Long patterns, which would otherwise match inside
            // NumberLong("5") and leave Number5. Here NumberLong("5") becomes "5" with its quotes
            // kept.
            output = Regex.Replace(output, @"(NumberLong\()(.*)(\))", @"$2"); // long
            output = Regex.Replace(output, @"(ObjectId\()(.*)(\))", @"$2"); // ObjectId
            // The number comes out without quotes.
            output = Regex.Replace(output, @"(Long\(\"")(.*)(\""\))", @"$2"); // Long("181773921")
            output = Regex.Replace(output, @"(Long\(')(.*)('\))", @"$2"); // Long('181773921')
            // The payload is rewrapped in single quotes and the trailing subtype argument is
            // dropped.
            output = Regex.Replace(output, @"(Binary\.createFromBase64\(\"")(.*)(\"",.*\))", @"'$2'"); // Binary.createFromBase64("RidcSx","1")
            output = Regex.Replace(output, @"(Binary\.createFromBase64\(')(.*)(',.*\))", @"'$2'"); // Binary.createFromBase64('RidcSx','1')
            // Unlike the Binary forms, the payload keeps its own double quotes; only the single
            // subtype digit is removed.
            output = Regex.Replace(output, @"(BinData\()\d{1},(.*)\)", @"$2"); // BinData(1,"RidcSx")

            return output;
        }

        #endregion
    }
}
