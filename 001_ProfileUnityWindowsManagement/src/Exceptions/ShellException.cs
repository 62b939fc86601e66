/*
 * Shell failure exception whose message text is supplied entirely by the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class ShellException : Exception
	{

		public ShellException(string message) : base(message) {; }

		
	}
}
