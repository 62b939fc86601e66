/*
 * Exception for denied access, carrying only the message it is given.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }
    }
}
