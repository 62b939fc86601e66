/*
 * Parameterless exception type that carries only the default exception message.
 */
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    class ConnectionStringCouldNotBeParasedException : Exception
    {
        public ConnectionStringCouldNotBeParasedException() : base() { }
    }
}
