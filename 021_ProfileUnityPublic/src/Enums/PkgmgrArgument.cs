/*
 * Flags with Quiet 1 and Norestart 2; both together are 3.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    [Flags()]
    public enum PkgmgrArgument
    {
        Quiet = 1,
        Norestart = 2
    }
}
