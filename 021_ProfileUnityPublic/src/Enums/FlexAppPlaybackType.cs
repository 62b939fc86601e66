/*
 * Sets when playback happens relative to desktop load; AfterDesktopLoads is 0, so it is the
 * default for an unset value.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FlexAppPlaybackType
    {
        [EnumDescription(Name = "After Desktop Loads", Description = "")]
        AfterDesktopLoads = 0,
        [EnumDescription(Name = "Before Desktop Loads", Description = "")]
        BeforeDesktopLoads
    }
}
