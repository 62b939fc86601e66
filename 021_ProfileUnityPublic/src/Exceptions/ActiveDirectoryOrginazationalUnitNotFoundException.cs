/*
 * Parameterless exception for a directory organizational unit that cannot be found.
 */
using System;

namespace ProfileUnity.Public.Exceptions
{
    public class ActiveDirectoryOrginazationalUnitNotFoundException : Exception
    {
        public ActiveDirectoryOrginazationalUnitNotFoundException()
        {
        }
    }
}
