/*
 * Wraps a package uninstall failure; the localized message combines the package name with
 * e.Message, so e must not be null.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class PackageUninstallException : Exception
	{

		public PackageUninstallException(string packageName, Exception e) : base(Res.PackageUninstallExceptionOne.F(packageName, e.Message), e) { }

	}
}
