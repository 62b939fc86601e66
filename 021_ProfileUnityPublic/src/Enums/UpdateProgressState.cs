/*
 * Serializable progress states numbered 0 to 3. Unknown, at 0, is the default.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum UpdateProgressState
    {
        Unknown,
        Running,
        Complete,
        Failed
    }
}
