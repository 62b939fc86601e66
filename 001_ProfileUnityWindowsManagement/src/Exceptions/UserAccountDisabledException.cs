/*
 * Assembly-internal exception for a disabled user account; the caller supplies the message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	internal class UserAccountDisabledException : Exception
	{
		public UserAccountDisabledException(string message) : base(message) { }
	}
}
