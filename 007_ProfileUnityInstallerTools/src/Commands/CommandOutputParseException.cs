using System;

namespace ProfileUnity.Installer.Tools.Commands
{
    /// <summary>
    /// This is the exception that is thrown when the output of a command
    /// does not match the expected pattern.
    /// </summary>
    public class CommandOutputParseException : Exception
    {
        /// <summary>
        /// The message contains the whole cleaned output, so it can be long.
        /// </summary>
        public CommandOutputParseException(string filename, string output)
            : base(Utility.F("Output of {0} did not match regex pattern.  Output: {1}", filename, output))
        {
        }
    }
}
