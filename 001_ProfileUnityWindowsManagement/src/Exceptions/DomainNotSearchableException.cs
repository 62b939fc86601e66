/*
 * Serializable exception for a domain that cannot be searched, offering the standard constructor
 * set: empty, message-only, message with inner exception, and the protected serialization
 * constructor that runs when an instance is deserialized.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace ProfileUnity.WindowsManagement.Exceptions
{
    [ExcludeFromCodeCoverage]
    [Serializable]
    public class DomainNotSearchableException : Exception
    {
        public DomainNotSearchableException()
        {
        }

        public DomainNotSearchableException(string message)
            : base(message)
        {
        }

        public DomainNotSearchableException(string message, Exception inner)
            : base(message, inner)
        {
        }        

        protected DomainNotSearchableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
