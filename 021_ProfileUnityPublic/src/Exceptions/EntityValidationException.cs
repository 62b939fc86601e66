/*
 * Carries a list of validation error strings alongside an optional message; the one-argument
 * constructor uses an empty message, and the list is returned as given rather than copied.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Exceptions
{
    public class EntityValidationException : Exception
    {
        private readonly IList<string> _exceptions;

        public EntityValidationException(IList<string> exceptions) : this(string.Empty, exceptions)
        {
        }

        public EntityValidationException(string message, IList<string> exceptions) : base(message)
        {
            _exceptions = exceptions;
        }

        public IList<string> Exceptions
        {
            get { return _exceptions; }
        }
    }
}
