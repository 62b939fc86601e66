/*
 * Message-only exception for an invalid attempt at cloning.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class InvalidCloningException : Exception
    {
        public InvalidCloningException(string message) : base(message)
        {
        }
    }
}
