/*
 * Raised when local user authentication fails, with the caller supplying the message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class LocalUserAuthenticationFailedException : Exception
	{
		public LocalUserAuthenticationFailedException(string message) : base(message) { }
	}
}
