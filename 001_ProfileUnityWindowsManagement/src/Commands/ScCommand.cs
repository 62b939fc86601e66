/*
 * Builds sc.exe command lines that create, configure, start, stop, query and delete Windows
 * services. The constructor sets the executable, and each verb method appends its text to the base
 * class's shared Arguments buffer and returns this, so the caller can go on to run the command.
 * String values pass through Quote, so spaces and quotes in names, paths or descriptions stay
 * inside one argument.
 */
using System.Text;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.WindowsManagement.Commands
{
    internal class ScCommand : Command, IScCommand
    {
        public ScCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("sc.exe");
        }

        public ICommand Delete(string serviceName)
        {
            Arguments.Append(StringExtensions.F("delete {0}", Quote(serviceName)));
            return this;
        }

        public ICommand Create(string serviceName, string displayName, string binPath)
        {
            // sc.exe reads each "option=" with its value as the next token, so the space after
            // every equals sign is required.
            Arguments.Append(StringExtensions.F("create {0} displayname= {1} binpath= {2} start= auto", Quote(serviceName), Quote(displayName), Quote(binPath)));
            return this;
        }

        public ICommand SetDescription(string serviceName, string description)
        {
            Arguments.Append(StringExtensions.F("description {0} {1}", Quote(serviceName), Quote(description)));
            return this;
        }

        public ICommand SetFailure(string serviceName, long resetFailInSeconds, string actions)
        {
            // The reset period is a number, so it is wrapped in literal quotes rather than passed
            // through Quote; 86400 gives reset= "86400".
            Arguments.Append(StringExtensions.F("failure {0} reset= \"{1}\" actions= {2}", Quote(serviceName), resetFailInSeconds, Quote(actions)));
            return this;
        }

        public ICommand Start(string serviceName)
        {
            Arguments.Append(StringExtensions.F("start {0}", Quote(serviceName)));
            return this;
        }

        public ICommand Stop(string serviceName)
        {
            Arguments.Append(StringExtensions.F("stop {0}", Quote(serviceName)));
            return this;
        }

        public ICommand ConfigStartMode_Disabled(string serviceName)
        {
            Arguments.Append(StringExtensions.F("config {0} start= disabled", Quote(serviceName)));
            return this;
        }

        public ICommand ConfigStartMode_AutomaticDelayed(string serviceName)
        {
            Arguments.Append(StringExtensions.F("config {0} start= delayed-auto", Quote(serviceName)));
            return this;
        }

        public ICommand QueryService(string serviceName)
        {
            Arguments.Append(StringExtensions.F("query {0}", Quote(serviceName)));
            return this;
        }

        // Wraps a value as a single command-line argument, escaping quotes and the backslashes before them.
        private static string Quote(string value)
        {
            // A null value becomes an empty quoted argument, so the following arguments keep their
            // positions.
            if (value == null)
            {
                return "\"\"";
            }

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are held back because how they are written depends on the character
                // after them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Before a quote, held backslashes are doubled and one more escapes the quote,
                    // so a\"b becomes a\\\"b.
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes before any other character are literal and are written
                    // unchanged.
                    quoted.Append('\\', backslashes);
                }

                backslashes = 0;
                quoted.Append(c);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
