/*
 * Reports an attempt to disable a feature that is already disabled, naming the feature in a
 * localized message.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class FeatureAlreadyDisabledException : Exception
	{

		public FeatureAlreadyDisabledException(string feature) : base(Res.FeatureAlreadyDisabledExceptionOne.F(feature)) { }

	}
}
