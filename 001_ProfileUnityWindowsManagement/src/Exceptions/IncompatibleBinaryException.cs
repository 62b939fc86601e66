/*
 * Reports an incompatible binary, placing the binary's Bit value and the operating system's Bit
 * value into a localized message template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class IncompatibleBinaryException : Exception
	{
		public IncompatibleBinaryException(Bit binaryBit, Bit osBit) : base(Res.IncompatibleBinaryExceptionOne.F(binaryBit, osBit))
		{

		}
	}
}
