/*
 * Exception type that carries only a message, handed to the base Exception.
 */
using System;

namespace ProfileUnity.FlexDisk.Exceptions
{
    internal class FlexDiskException : Exception
    {
        public FlexDiskException(string message) : base(message)
        {
        }
    }
}
