/*
 * Signals that a script could not be appended; it carries no message or inner exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CannotAppendScriptException : Exception
	{

		public CannotAppendScriptException() { }

	}
}
