/*
 * Parameterless exception for a failed pulse; it carries no message.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class FailedToPulseException : Exception
    {
        public FailedToPulseException()
        {
        }
    }
}
