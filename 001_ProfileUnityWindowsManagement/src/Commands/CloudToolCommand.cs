/*
 * Shared base for the cloud tool commands. It adds the debug flag and quotes argument values so
 * the Windows command-line parser reads them back unchanged. It also turns known tool error
 * messages into typed exceptions before deferring to Command's own checks.
 */
using System;
using System.Text;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Entities.Directory;

namespace ProfileUnity.WindowsManagement.Commands
{
    public abstract class CloudToolCommand : Command, ICloudToolCommand 
    {
        protected CloudToolCommand(ILogManager logManager) : base(logManager)
        {
        }

        public ICloudToolCommand SetDebug()
        {
            Arguments.Append("-debug ");
            return this;
        }

        /// <summary>
        /// Follows the Windows argv rules, where backslashes only matter before a quote. They are
        /// counted and written out once the next character shows their meaning. Null or empty input
        /// is returned unchanged.
        /// </summary>
        protected static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a literal quote, each pending backslash is doubled and one more escapes
                // the quote itself: input a\"b (one backslash, then a quote) becomes a\\\"b.
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled because callers wrap the result in a closing quote:
            // C:\dir\ becomes C:\dir\\, so the following quote still ends the value.
            builder.Append('\\', backslashes * 2);
            return builder.ToString();
        }

        protected override void ParseOutputForException(string outputString, string errorString)
        {
            // Lowercasing makes the substring matches below case-insensitive, and the lowercased
            // text is also what the base check receives.
            errorString = errorString.ToLower();
            if (errorString.IsNotEmpty())
            {
                if(errorString.Contains("accessdenied:"))
                    throw new AccessDeniedException("Access Denied");
                if (errorString.Contains("forbidden:"))
                    throw new AccessDeniedException("Forbidden");
                if (errorString.Contains("error 403:"))
                    throw new AccessDeniedException("Forbidden");
                if(errorString.Contains("use -overwrite"))
                    throw new OverwriteFileException("File already exists.");
            }
            
            base.ParseOutputForException(outputString, errorString);
        }
    }
}
