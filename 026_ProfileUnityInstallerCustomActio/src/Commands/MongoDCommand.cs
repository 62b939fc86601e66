using System;
using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    ///     The class used when calling the MongoD command.
    /// </summary>
    internal class MongoDCommand : Command, IMongoDCommand
    {
        /// <summary>
        /// Static per class, so the mongod.exe found by the first constructor serves every later
        /// instance, whatever directoryToSearch they pass.
        /// </summary>
        private static string _file;

        private static readonly Regex _mongoOutputRegex = new Regex(@"([{\[]{1})([\s\w\W]*)([}\]]{1})");

        /// <summary>
        ///     Initializes a new instance of the <see cref="MongoDCommand" /> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="directoryToSearch">The directory in which to search.</param>
        public MongoDCommand(MsiSession session, string directoryToSearch) : base(session)
        {
            if (_file == null)
            {
                _file = SearchForCommand(
                    "mongod.exe",
                    Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }
            SetCommand(_file);
        }

        /// <summary>
        ///     Setting The running mongod instance as a service.
        /// </summary>
        /// <param name="mongoDConfig">The path to the mongod file containing the configuration</param>
        /// <param name="parameters">Optional runtime --setParameter values (e.g. "diagnosticDataCollectionEnabled=false")</param>
        /// <returns>
        ///     A <see cref="ICommand" /> object with the result.
        /// </returns>
        public ICommand Install(string mongoDConfig, string parameters = null)
        {
            // Example: Install(@"C:\db\mongod.cfg", "diagnosticDataCollectionEnabled=false") adds
            // --config C:\db\mongod.cfg --install --setParameter
            // diagnosticDataCollectionEnabled=false. The path is unquoted and no trailing space
            // follows, so the path must have no spaces and this must be the last argument
            // appended.
            Arguments.Append($"--config {mongoDConfig} --install{(!string.IsNullOrEmpty(parameters) ? " --setParameter " + parameters : "")}");
            return this;
        }

        /// <summary>
        /// Returns the version string of the requested mongod file
        /// </summary>
        /// <returns></returns>
        public ICommand Version()
        {
            // No trailing space is added, so this must be the last argument appended.
            Arguments.Append("--version");
            return this;
        }
    }
}
