/*
 * Reports a command that could not be found by filling a localized resource template with the
 * given file name.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions

{
	[ExcludeFromCodeCoverage]
	public class CouldNotFindCommandException : Exception
	{
		public CouldNotFindCommandException(string filename) : base(Res.CouldNotFindCommandExceptionOne.F(filename))
		{
		}
	}
}
