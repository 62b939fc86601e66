/*
 * Reports a regex pattern that did not match, filling a localized template with both the pattern
 * and the input text.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CouldNotMatchRegexPatternException : Exception
	{
		public CouldNotMatchRegexPatternException(string pattern, string input) : base(Res.CouldNotMatchRegexPatternExceptionOne.F(pattern, input)) { }
	}
}
