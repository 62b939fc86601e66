/*
 * Formats key and value into the message; a null value prints as null, giving e.g. key 'Port':
 * null.
 */
using System;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Exceptions
{
    public class InvalidConfigurationValueException : Exception
    {
        public InvalidConfigurationValueException(string configurationKey, object value) : base("Invalid value for configuration key '{0}': {1}".F(configurationKey, value ?? "null"))
        {
        }
    }
}
