/*
 * Builds a cloud-delete.exe command line: the executable path is looked up once and cached, and
 * each chained call appends one space-terminated flag to the inherited argument buffer before
 * returning the same instance.
 */
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.WindowsManagement.Commands
{
    public class CloudDeleteCommand : CloudToolCommand, ICloudDeleteCommand
    {
        /// <summary>
        /// Static, so the executable search runs again only while the cached path is still empty.
        /// </summary>
        private static string _file;

        public CloudDeleteCommand(ILogManager logManager) : base(logManager)
        {
            if(_file.IsEmpty())
                _file = SearchForCommand("cloud-delete.exe");
            SetCommand(_file);
        }

        public ICloudDeleteCommand File(string name)
        {
            Arguments.Append($"-name=\"{EscapeArgument(name)}\" ");
            return this;
        }

        public ICloudDeleteCommand Download()
        {
            Arguments.Append("-download ");
            return this;
        }
    }
}
