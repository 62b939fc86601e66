/*
 * Raised when a GPO cannot be found; the caller provides the full message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CouldNotFindGpoException : Exception
	{
		public CouldNotFindGpoException(string message) : base(message) { }
	}
}
