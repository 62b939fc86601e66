/*
 * Message-only exception for errors found in a template.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class TemplateException : Exception
    {
        public TemplateException(string message) : base(message)
        {
        }
    }
}
