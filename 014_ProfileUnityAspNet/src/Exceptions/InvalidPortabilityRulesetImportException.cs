/*
 * An exception type that carries only a caller-given message, so callers can catch this failure by
 * type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class InvalidPortabilityRulesetImportException : Exception
    {
        public InvalidPortabilityRulesetImportException(string message) : base(message) { }
    }
}
