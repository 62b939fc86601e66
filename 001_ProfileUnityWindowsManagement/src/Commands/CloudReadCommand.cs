/*
 * Builds a cloud-read.exe command line the same way: the tool path is resolved once and cached,
 * and chained calls append flags in the order the calls are made.
 */
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.WindowsManagement.Commands
{
    public class CloudReadCommand : CloudToolCommand, ICloudReadCommand
    {
        /// <summary>
        /// Each class has its own static cache, separate from the delete and write commands'
        /// caches.
        /// </summary>
        private static string _file;

        public CloudReadCommand(ILogManager logManager) : base(logManager)
        {
            if (_file.IsEmpty())
                _file = SearchForCommand("cloud-read.exe");
            SetCommand(_file);
        }

        public ICloudReadCommand File(string name)
        {
            Arguments.Append($"-name=\"{EscapeArgument(name)}\" ");
            return this;
        }

        public ICloudReadCommand Download()
        {
            Arguments.Append("-download ");
            return this;
        }
    }
}
