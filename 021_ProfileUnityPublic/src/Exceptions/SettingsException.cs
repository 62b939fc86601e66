/*
 * Message-only exception for errors found in the settings.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class SettingsException : Exception
    {
        public SettingsException(string message) : base(message) { }
    }
}
