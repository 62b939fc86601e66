/*
 * Internal serializable exception offering the standard constructor set, including the protected
 * one the runtime uses to rebuild it during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace ProfileUnity.Public.Exceptions
{
    [Serializable]
    class ObjectException : Exception
    {
        public ObjectException() { }

        public ObjectException(string message) : base(message) { }

        public ObjectException(string message, Exception innerException) : base(message, innerException) { }

        protected ObjectException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
