/*
 * Prefixes the given detail with fixed failed-to-verify-connection text to form the full message.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class DatabaseVerificationFailedException : Exception
    {
        public DatabaseVerificationFailedException(string message) : base("Failed to verify connection to database: " + message)
        {
        }
    }
}
