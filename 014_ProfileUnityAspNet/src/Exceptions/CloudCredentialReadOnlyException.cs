/*
 * An exception type with only a caller-given message, so this failure can be caught by its type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class CloudCredentialReadOnlyException : Exception
    {
        public CloudCredentialReadOnlyException(string message) : base(message) { }
    }
}
