using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// CurrentDesktopSizes (full screen) is pinned at 6, leaving 5 unnamed, so it stays 6 even if sizes are added before
    /// it.
    /// </summary>
    [Serializable]
    public enum RdpDesktopSizeType
    {
        [EnumDescription(Name = "640 x 480", Description = "")]
        D640X480,

        [EnumDescription(Name = "800 x 600", Description = "")]
        D800X600,

        [EnumDescription(Name = "1024 x 768", Description = "")]
        D1024X768,

        [EnumDescription(Name = "1280 x 1024", Description = "")]
        D1280X1024,

        [EnumDescription(Name = "1600 x 1200", Description = "")]
        D1600X1200,

        [EnumDescription(Name = "Full Screen", Description = "")]
        CurrentDesktopSizes = 6
    }
}
