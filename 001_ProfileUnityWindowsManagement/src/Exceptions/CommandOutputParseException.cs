/*
 * Reports command output that could not be parsed, filling a localized resource template with the
 * file name and the raw output.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CommandOutputParseException : Exception
	{
		public CommandOutputParseException(string filename, string output) : base(Res.CommandOutputParseExceptionOne.F(filename, output))
		{
		}
	}
}
