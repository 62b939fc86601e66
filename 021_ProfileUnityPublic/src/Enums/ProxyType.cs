/*
 * Proxy modes DirectConnection 0, AutoDetect 1 and ManualSet 2.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum ProxyType
    {
        [EnumDescription(Name = "Do Not Use Proxy", Description = "")]
        DirectConnection,

        [EnumDescription(Name = "Auto-detect Proxy", Description = "")]
        AutoDetect,

        [EnumDescription(Name = "Manual Proxy Configuration", Description = "")]
        ManualSet,
        /// <summary>
        /// Manual is an alias of ManualSet, so both names parse to 2.
        /// </summary>
        Manual = ManualSet
    }
}
