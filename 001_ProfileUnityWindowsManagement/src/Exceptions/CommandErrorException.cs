/*
 * Visible only inside this assembly; it wraps a command's error string as the exception message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	internal class CommandErrorException : Exception
	{

		public CommandErrorException(string errorString) : base(errorString) { }

	}
}
