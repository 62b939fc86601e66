using System;

namespace ProfileUnity.WindowsManagement.Exceptions
{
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
    }
}
