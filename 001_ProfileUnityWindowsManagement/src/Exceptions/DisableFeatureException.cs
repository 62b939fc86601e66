/*
 * Wraps a failure to disable a feature, combining the feature name and the inner message in
 * localized text; the inner exception must be non-null.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class DisableFeatureException : Exception
	{

		public DisableFeatureException(string featureName, Exception exception) : base(Res.DisableFeatureExceptionOne.F(featureName, exception.Message), exception) { }

	}
}
