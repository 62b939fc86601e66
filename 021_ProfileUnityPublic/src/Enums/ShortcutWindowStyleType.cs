/*
 * Names three shortcut window styles, Normal 0, Maximized 1 and Minimized 2, with int stated as
 * the underlying type.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ShortcutWindowStyleType : int
    {
        [EnumDescription(Name = "Normal", Description = "")]
        Normal = 0,

        [EnumDescription(Name = "Maximized", Description = "")]
        Maximized = 1,

        [EnumDescription(Name = "Minimized", Description = "")]
        Minimized = 2
    }
}
