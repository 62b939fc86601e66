/*
 * Raised when an Active Directory group cannot be found; the caller supplies the whole message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class ActiveDirectoryGroupNotFoundException : Exception
	{
		public ActiveDirectoryGroupNotFoundException(string message) : base(message) {

		}
	}
}
