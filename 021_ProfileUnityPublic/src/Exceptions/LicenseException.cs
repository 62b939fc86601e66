/*
 * Message-only exception for general licensing errors.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}
