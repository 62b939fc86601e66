/*
 * Signals a service control failure, passing the caller's message through unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class ServiceControllerException : Exception
	{
		public ServiceControllerException(string message) : base(message) {; }
	}
}
