/*
 * Reports a failed file write, with the given full path inserted into a fixed English message.
 */
using System;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class CannotWriteFileException : Exception
	{

		public CannotWriteFileException(string fullpath) : base("Cannot write the file {0}.".F(fullpath)) { }

	}
}
