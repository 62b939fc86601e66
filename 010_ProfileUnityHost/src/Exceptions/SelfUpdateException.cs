using System;

namespace ProfileUnity.Host.Exceptions
{
    /// <summary>
    /// This exception indicates that an attempt to prepare an update for install has failed inexplicably
    /// </summary>
    public class SelfUpdateException : Exception
    {
        public SelfUpdateException(string message)
            : base(message)
        {

        }
    }
}
