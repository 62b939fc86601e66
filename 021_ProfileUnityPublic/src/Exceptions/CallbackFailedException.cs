using System;

namespace ProfileUnity.Public.Exceptions
{
    /// <summary>
    /// Exception to mark that a callback handler failed and logic should be aborted.
    /// </summary>
    public class CallbackFailedException : Exception
    {
        /// <summary>
        /// Message-only. The failing handler's own exception is not chained.
        /// </summary>
        public CallbackFailedException(string message) : base(message)
        {
        }
    }
}
