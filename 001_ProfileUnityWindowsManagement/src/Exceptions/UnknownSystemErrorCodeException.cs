/*
 * Reports an unknown system error code as a fixed English message; for example, 5 yields "Unknown
 * system error code: 5".
 */
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class UnknownSystemErrorCodeException : Exception
	{

		public UnknownSystemErrorCodeException(int errorCode) : base("Unknown system error code: {0}".F(errorCode)) { }

	}
}
