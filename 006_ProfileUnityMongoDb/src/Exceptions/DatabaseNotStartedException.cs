/*
 * Exception type that always carries the fixed message "Database not started".
 */
using System;

namespace ProfileUnity.Mongo.Db.Exceptions
{
    class DatabaseNotStartedException : Exception
    {
        public DatabaseNotStartedException() : base("Database not started")
        {
        }
    }
}
