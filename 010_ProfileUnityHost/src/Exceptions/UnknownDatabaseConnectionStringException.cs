using System;

namespace ProfileUnity.Host.Exceptions
{
    /// <summary>
    /// This exception indicates that the database connection string is unknown.
    /// </summary>
    class UnknownDatabaseConnectionStringException : Exception
    {
        public UnknownDatabaseConnectionStringException() { }
    }
}
