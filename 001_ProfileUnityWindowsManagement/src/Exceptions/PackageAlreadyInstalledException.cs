/*
 * Reports that a package is already installed, naming the package in a localized message built
 * from a resource template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class PackageAlreadyInstalledException : Exception
	{
		public PackageAlreadyInstalledException(string packageName) : base(Res.PackageAlreadyInstalledExceptionOne.F(packageName)) { }
	}
}
