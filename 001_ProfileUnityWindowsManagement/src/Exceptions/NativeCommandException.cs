/*
 * Assembly-internal exception carrying the error text from a native command as its message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	internal class NativeCommandException : Exception
	{

		public NativeCommandException(string error) : base(error) { }

	}
}
