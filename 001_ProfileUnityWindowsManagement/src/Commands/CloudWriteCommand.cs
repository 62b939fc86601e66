/*
 * Builds a cloud-write.exe command line through chained calls that append flags for the target
 * name, directory mode, overwrite, upload source and inline content, with the executable path
 * cached once per class.
 */
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.WindowsManagement.Commands
{
    public class CloudWriteCommand : CloudToolCommand, ICloudWriteCommand
    {
        private static string _file;

        public CloudWriteCommand(ILogManager logManager) : base(logManager)
        {
            if(_file.IsEmpty())
                _file = SearchForCommand("cloud-write.exe");
            SetCommand(_file);
        }

        public ICloudWriteCommand Directory(string name)
        {
            // The name goes through EscapeArgument, so embedded quotes and trailing backslashes
            // reach the tool intact.
            Arguments.Append($"-directroy=true -name=\"{EscapeArgument(name)}\" ");
            return this;
        }

        public ICloudWriteCommand File(string name)
        {
            Arguments.Append($"-name=\"{EscapeArgument(name)}\" ");
            return this;
        }

        public ICloudWriteCommand Overwrite(bool overwrite)
        {
            // Appends nothing when false; an error that mentions -overwrite is then mapped to
            // OverwriteFileException by the base parser.
            if(overwrite)
                Arguments.Append("-overwrite ");
            return this;
        }

        public ICloudWriteCommand Upload(string upload)
        {
            Arguments.Append($"-upload=\"{EscapeArgument(upload)}\" ");
            return this;
        }

        public ICloudWriteCommand WithContent(string content)
        {
            // The content travels on the command line itself, escaped the same way as names.
            Arguments.Append($"-content=\"{EscapeArgument(content)}\" ");
            return this;
        }
    }
}
