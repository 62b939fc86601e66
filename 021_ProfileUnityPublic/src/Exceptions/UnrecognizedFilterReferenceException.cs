/*
 * Parameterless exception for a filter reference that is not recognized.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class UnrecognizedFilterReferenceException : Exception
    {
        public UnrecognizedFilterReferenceException()
        {
        }
    }
}
