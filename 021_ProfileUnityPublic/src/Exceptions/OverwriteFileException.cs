/*
 * Message-only exception for problems when overwriting a file.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class OverwriteFileException : Exception
    {
        public OverwriteFileException(string message) : base(message)
        {
        }
    }
}
