/*
 * Serializable service modes numbered implicitly 0 to 5, with Normal at 0 as the default.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum WebServiceMode
    {
        Normal,
        Maintenance,
        DatabaseDead,
        Uninitialized,
        LicenseNoAllocation,
        CACImproperAccount
    }
}
