/*
 * Wraps a failure to enable a feature; the localized message includes e.Message, so e must not be
 * null.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class EnableFeatureException : Exception
	{

		public EnableFeatureException(string feature, Exception e) : base(Res.EnableFeatureExceptionOne.F(feature, e.Message), e) { }

	}
}
