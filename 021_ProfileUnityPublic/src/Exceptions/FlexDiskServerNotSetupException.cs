/*
 * Exception with a fixed message saying no FlexDisk server is available.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class FlexDiskServerNotSetupException : Exception
    {
        public FlexDiskServerNotSetupException() : base("No FlexDisk server to connect to.")
        {
        }
    }
}
