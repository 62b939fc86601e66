/*
 * Exception for an unreachable directory service; the second constructor also keeps the underlying
 * exception as InnerException.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class ActiveDirectoryUnavailableException : Exception
    {
        public ActiveDirectoryUnavailableException(string message) : base(message)
        {
        }

        public ActiveDirectoryUnavailableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
