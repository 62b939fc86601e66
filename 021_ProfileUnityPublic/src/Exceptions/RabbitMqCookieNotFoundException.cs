/*
 * Message-only exception for a RabbitMQ cookie that was not found.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class RabbitMqCookieNotFoundException : Exception
    {
        public RabbitMqCookieNotFoundException(string message) : base(message)
        {
        }
    }
}
