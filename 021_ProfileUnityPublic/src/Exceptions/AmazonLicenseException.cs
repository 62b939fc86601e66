/*
 * Exception for license problems tied to Amazon, holding only a message.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class AmazonLicenseException : Exception
    {
        public AmazonLicenseException(string message) : base(message)
        {
        }
    }
}
