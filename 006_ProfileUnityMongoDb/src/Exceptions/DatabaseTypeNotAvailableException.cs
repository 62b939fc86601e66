/*
 * Exception whose message names the given type's full name; a null type throws before
 * construction.
 */
using ProfileUnity.Public.Extensions;
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    public class DatabaseTypeNotAvailableException : Exception
    {
        public DatabaseTypeNotAvailableException(Type type) : base("This database type is not supported: {0}".F(type.FullName)) { }
    }
}
