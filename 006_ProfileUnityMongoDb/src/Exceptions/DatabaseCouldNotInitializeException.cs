/*
 * Public parameterless exception type that carries only the default exception message.
 */
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    public class DatabaseCouldNotInitializeException : Exception
    {
        public DatabaseCouldNotInitializeException() : base() { }
    }
}
