/*
 * Signals a client certificate problem, passing the caller's message to the base exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class ClientCertificateException : Exception
	{

		public ClientCertificateException(string message) : base(message) {; }
	}
}
