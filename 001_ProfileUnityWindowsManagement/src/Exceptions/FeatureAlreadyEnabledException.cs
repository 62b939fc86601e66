/*
 * Reports an attempt to enable a feature that is already enabled, naming the feature in a
 * localized message.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class FeatureAlreadyEnabledException : Exception
	{
		public FeatureAlreadyEnabledException(string feature) : base(Res.FeatureAlreadyEnabledExceptionOne.F(feature)) { }
	}
}
