/*
 * Exception that always carries one fixed message and no other data.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class JeremyException : Exception
    {
        public JeremyException() : base("Gort, klaatu barada nikto!")
        {
        }
    }
}
