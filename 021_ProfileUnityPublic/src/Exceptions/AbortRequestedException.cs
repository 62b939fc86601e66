/*
 * Parameterless exception signalling that an abort was requested; it carries no message.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class AbortRequestedException : Exception
    {
        public AbortRequestedException()
        {
        }
    }
}
