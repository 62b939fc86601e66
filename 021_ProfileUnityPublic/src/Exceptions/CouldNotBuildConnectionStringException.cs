/*
 * Message-only exception for when a database connection string cannot be assembled.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class CouldNotBuildConnectionStringException : Exception
    {
        public CouldNotBuildConnectionStringException(string message) : base(message)
        {
        }
    }
}
