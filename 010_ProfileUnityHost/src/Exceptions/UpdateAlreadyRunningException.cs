using System;

namespace ProfileUnity.Host.Exceptions
{
    /// <summary>
    /// This exception indicates that another update process on this machine is already running
    /// </summary>
    public class UpdateAlreadyRunningException : Exception
    {
        public UpdateAlreadyRunningException() : base() { }
    }
}
