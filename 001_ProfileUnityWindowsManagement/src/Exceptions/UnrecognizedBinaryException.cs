/*
 * Reports an unrecognized binary, using a fixed localized resource string as the message.
 */
using ProfileUnity.Localization.Properties;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class UnrecognizedBinaryException : Exception
	{
		public UnrecognizedBinaryException() : base(Res.UnrecognizedBinaryExceptionOne) { }
	}
}
