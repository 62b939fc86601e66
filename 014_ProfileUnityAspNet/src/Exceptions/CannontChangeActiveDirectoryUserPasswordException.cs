/*
 * An exception type that carries only a caller-given message, so callers can catch this failure by
 * its type.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class CannontChangeActiveDirectoryUserPasswordException : Exception
    {
        public CannontChangeActiveDirectoryUserPasswordException(string message) : base(message) { }
    }
}
