/*
 * Parameterless exception type that carries only the default exception message.
 */
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    class ConnectionStringNotSetException : Exception
    {
        public ConnectionStringNotSetException() : base() { }
    }
}
