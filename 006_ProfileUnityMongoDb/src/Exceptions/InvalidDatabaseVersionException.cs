/*
 * Exception whose message embeds the given version, formatted through the F string extension.
 */
using ProfileUnity.Public.Extensions;
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    class InvalidDatabaseVersionException : Exception
    {
        public InvalidDatabaseVersionException(Version version) : base("Invalid version for database: {0}".F(version))
        {
        }
    }
}
