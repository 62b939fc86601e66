/*
 * Assembly-internal exception for a path that could not be connected to; the caller supplies the
 * message.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	internal class CouldNotConnectToPathException : Exception
	{

		public CouldNotConnectToPathException(string message) : base(message) { }

	}
}
