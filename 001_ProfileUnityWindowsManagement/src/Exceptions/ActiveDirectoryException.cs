/*
 * Signals an Active Directory failure, carrying only the caller-supplied message text.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class ActiveDirectoryException : Exception
	{
		public ActiveDirectoryException(string message) : base(message) {; }
	}
}
