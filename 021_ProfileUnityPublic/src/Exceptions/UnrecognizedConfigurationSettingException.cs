/*
 * Parameterless exception for a configuration setting that is not recognized.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class UnrecognizedConfigurationSettingException : Exception
    {
        public UnrecognizedConfigurationSettingException()
        {
        }
    }
}
