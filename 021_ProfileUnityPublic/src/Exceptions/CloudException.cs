/*
 * Message-only exception for errors raised by cloud operations.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class CloudException : Exception
    {
        public CloudException(string message) : base(message)
        {
        }
    }
}
