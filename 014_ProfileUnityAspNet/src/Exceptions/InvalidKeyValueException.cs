/*
 * An exception type carrying only a caller-given message, so this failure can be caught by type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class InvalidKeyValueException : Exception
    {
        public InvalidKeyValueException(string message) : base(message) { }
    }
}
