/*
 * An exception type with only a caller-given message, used when a .reg file cannot be turned into
 * registry settings.
 */
using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class RegistryImportException : Exception
    {
        public RegistryImportException(string message) : base(message) { }
    }
}
