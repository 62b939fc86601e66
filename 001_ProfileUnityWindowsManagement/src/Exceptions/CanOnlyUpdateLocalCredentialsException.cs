/*
 * A parameterless exception type that adds no message or data beyond the base Exception.
 */
using System;

namespace ProfileUnity.WindowsManagement.Exceptions
{
    public class CanOnlyUpdateLocalCredentialsException : Exception
    {
        public CanOnlyUpdateLocalCredentialsException()
        {
        }
    }
}
