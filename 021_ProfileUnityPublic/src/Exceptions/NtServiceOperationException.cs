/*
 * Message-only exception for failed Windows service operations.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class NtServiceOperationException : Exception
    {
        public NtServiceOperationException(string message) : base(message)
        {
        }
    }
}
