/*
 * Distinguishes three shortcut kinds with explicit values 0 to 2. The display Name for value 2 is
 * "Pinned item", not the wording of its identifier.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ShortcutType
    {
        [EnumDescription(Name = "Shell Shortcut", Description = "")]
        ShellShortcut = 0,

        [EnumDescription(Name = "Web Link", Description = "")]
        WebLink = 1,

        [EnumDescription(Name = "Pinned item", Description = "")]
        PinnedToTaskbar = 2
    }
}
