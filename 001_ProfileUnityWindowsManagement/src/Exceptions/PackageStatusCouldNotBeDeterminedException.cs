/*
 * Reports that a package's status could not be determined, naming the package in a localized
 * message template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class PackageStatusCouldNotBeDeterminedException : Exception
	{

		public PackageStatusCouldNotBeDeterminedException(string packageName) : base(Res.PackageStatusCouldNotBeDeterminedExceptionOne.F(packageName)) { }

	}
}
