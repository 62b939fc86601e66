/*
 * Reports an invalid command argument, formatting the command name and the argument object into a
 * localized message template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class InvalidCommandArgumentException : Exception
	{
		public InvalidCommandArgumentException(string command, object argument) : base(Res.InvalidCommandArgumentExceptionOne.F(command, argument)) { }
	}
}
