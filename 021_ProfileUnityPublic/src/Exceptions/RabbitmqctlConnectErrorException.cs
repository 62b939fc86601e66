/*
 * Message-only exception for connection errors reported by the rabbitmqctl tool.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class RabbitmqctlConnectErrorException : Exception
    {
        public RabbitmqctlConnectErrorException(string message) : base(message)
        {
        }
    }
}
