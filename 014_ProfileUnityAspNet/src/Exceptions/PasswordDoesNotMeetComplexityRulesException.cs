/*
 * An exception type that carries only a caller-given message, so callers can catch this failure by
 * type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class PasswordDoesNotMeetComplexityRulesException : Exception
    {
        public PasswordDoesNotMeetComplexityRulesException(string message) : base(message) { }
    }
}
