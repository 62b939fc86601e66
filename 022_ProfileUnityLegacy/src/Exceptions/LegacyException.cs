using System;

namespace ProfileUnity.Legacy.Exceptions
{
    /// <summary>
    /// This exception should ideally never get thrown. It should come from a version of
    /// FlexApp that the user had. Usually the exception is relayed to the customer but
    /// this exception in general should not be caught so as to alert developers of some
    /// of the issus coming from the legacy versions of the PU product.
    /// </summary>
    public class LegacyException : Exception
    {
        /// <summary>
        /// Only the message is passed on; no inner exception is kept.
        /// </summary>
        public LegacyException(string message) : base(message)
        {
        }
    }
}
