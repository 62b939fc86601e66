/*
 * An exception type with a caller-given message, plus a second constructor that also keeps the
 * exception which caused it.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class ClusterModeException : Exception
    {
        public ClusterModeException(string message) : base(message) { }
        public ClusterModeException(string message, Exception innerException) : base(message, innerException) { }
    }
}
