using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// NotInstalled is pinned at 9, so values 3 through 8 are unnamed.
    /// </summary>
    [Serializable]
    public enum PulseState
    {
        Unavailable,
        Stopped,
        Started,

        NotInstalled = 9
    }
}
