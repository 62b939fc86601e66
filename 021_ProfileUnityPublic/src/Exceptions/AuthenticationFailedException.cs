/*
 * Parameterless exception for a failed authentication; it carries no message or data.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException()
        {
        }
    }
}
