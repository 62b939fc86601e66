/*
 * Parameterless exception for a portability rule that is not recognized.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class UnrecognizedPortabilityRuleException : Exception
    {
        public UnrecognizedPortabilityRuleException()
        {
        }
    }
}
