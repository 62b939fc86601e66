/*
 * Reports that a package installer binary was not found, naming the given file in a localized
 * message template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class PackageInstallerBinaryNotFoundException : Exception
	{
		public PackageInstallerBinaryNotFoundException(string filename) : base(Res.PackageInstallerBinaryNotFoundExceptionOne.F(filename))
		{
		}
	}
}
