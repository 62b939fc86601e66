/*
 * Signals an invalid certificate; the parameterless constructor leaves the base exception's
 * default message.
 */
using ProfileUnity.Localization.Properties;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class InvalidCertificateException : Exception
	{
		public InvalidCertificateException() { }
	}
}
