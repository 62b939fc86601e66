/*
 * Exception type whose only constructor requires a caller-supplied message string.
 */
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    class DatabaseAccessDeniedException : Exception
    {
        public DatabaseAccessDeniedException(string message) : base(message)
        {
        }
    }
}
