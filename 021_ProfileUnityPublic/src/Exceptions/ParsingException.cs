/*
 * Message-only exception for errors that arise while parsing input.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class ParsingException : Exception
    {
        public ParsingException(string message) : base(message) { }
    }
}
