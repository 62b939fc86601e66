/*
 * Exception created with a message when a connection string cannot be parsed.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class CouldNotParseConnectionStringException : Exception
    {
        public CouldNotParseConnectionStringException(string message) : base(message)
        {

        }
    }
}
