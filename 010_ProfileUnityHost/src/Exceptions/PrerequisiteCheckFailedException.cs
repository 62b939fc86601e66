using System;

namespace ProfileUnity.Host.Exceptions
{
    /// <summary>
    /// This exception should be used whenever the host fails to start because of an issue with the installation, environment, etc.
    /// </summary>
    public class PrerequisiteCheckFailedException : Exception
    {
        public PrerequisiteCheckFailedException(string message)
            : base(message)
        {

        }
    }
}
