/*
 * Lists three pinned item locations, Start Menu, Taskbar and Quick Access, with explicit values 0
 * to 2.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ShortcutPinnedItemLocationType
    {
        [EnumDescription(Name = "Start Menu", Description = "")]
        StartMenu = 0,

        [EnumDescription(Name = "Taskbar", Description = "")]
        Taskbar = 1,

        [EnumDescription(Name = "Quick Access", Description = "")]
        QuickAccess = 2,
    }
}
