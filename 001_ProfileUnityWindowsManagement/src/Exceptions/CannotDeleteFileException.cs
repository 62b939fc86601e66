/*
 * Reports a failed file deletion, building its message by inserting the given full path into a
 * fixed English template.
 */
using ProfileUnity.Localization.Properties;
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CannotDeleteFileException : Exception
	{

		public CannotDeleteFileException(string fullPathToUuidFile) : base("Cannot delete the file {0}.".F(fullPathToUuidFile)) { }

	}
}
