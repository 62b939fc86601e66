using System;

namespace ProfileUnity.Host.Exceptions
{
    /// <summary>
    /// Exception indicates that Ninject has failed to do what we needed on our behalf
    /// </summary>
    public class NinjectException : Exception
    {
        public NinjectException(string message)
            : base(message)
        {

        }
    }
}
