/*
 * An exception type that carries only a caller-given message, so this failure can be caught by
 * type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class CloudCredentialException : Exception
    {
        public CloudCredentialException(string message) : base(message) { }
    }
}
