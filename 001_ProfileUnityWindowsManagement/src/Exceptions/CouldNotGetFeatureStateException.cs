/*
 * Wraps a failed feature-state query; the localized message joins the feature name and the inner
 * exception's message, so exception must not be null.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CouldNotGetFeatureStateException : Exception
	{
		public CouldNotGetFeatureStateException(string featureName, Exception exception) : base(Res.CouldNotGetFeatureStateExceptionOne.F(featureName, exception.Message), exception) { }
	}
}
