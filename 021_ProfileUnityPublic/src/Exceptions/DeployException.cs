/*
 * Message-only exception for failures that occur during a deployment.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class DeployException : Exception
    {
        public DeployException(string message) : base(message)
        {
        }
    }
}
