/*
 * Reports that there is no command to execute, using a fixed localized resource string as its
 * message.
 */
using ProfileUnity.Localization.Properties;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class NoCommandToExecuteException : Exception
	{
		public NoCommandToExecuteException() : base(Res.NoCommandToExecuteExceptionOne) { }
	}
}
