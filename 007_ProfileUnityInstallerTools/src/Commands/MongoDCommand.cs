/*
 * Wraps mongod.exe as a Command whose builder methods append arguments for installing it as a
 * service from a config file or for printing its version.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using ProfileUnity.Public;
using Session = Microsoft.Deployment.WindowsInstaller.Session;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    class MongoDCommand : Command, IMongoDCommand
    {
        /// <summary>
        /// This field is cached statically, so the first directoryToSearch wins for every later
        /// instance.
        /// </summary>
        private static string _file;
        public MongoDCommand(Session session, string directoryToSearch) : base(session)
        {
            if (_file == null)
            {
                _file = SearchForCommand("mongod.exe", Path.Combine(Utility.ProgramFiles, "mongodb"), directoryToSearch);
            }

            SetCommand(_file);
        }

        public ICommand Install(string mongoDConfig, string parameters = null)
        {
            // E.g. Install("c.cfg", "a=1") appends "--config c.cfg --install --setParameter a=1";
            // with null or empty parameters the --setParameter part is omitted.
            Arguments.Append("--config " + mongoDConfig + " --install" + (!string.IsNullOrEmpty(parameters) ? (" --setParameter " + parameters) : ""));
            return this;
        }

        public ICommand Version()
        {
            Arguments.Append("--version");
            return this;
        }

        /// <summary>
        /// Regex for cleaning shell output.
        /// </summary>
        private static readonly Regex _mongoOutputRegex = new Regex(@"([{\[]{1})([\s\w\W]*)([}\]]{1})");
    }
}
