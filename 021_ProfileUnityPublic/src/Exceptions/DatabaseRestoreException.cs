/*
 * Message-only exception for a database restore that did not succeed.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class DatabaseRestoreException : Exception
    {
        public DatabaseRestoreException(string message) : base(message)
        {
        }
    }
}
