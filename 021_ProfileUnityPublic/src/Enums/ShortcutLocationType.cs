/*
 * Lists shortcut locations: per-user places numbered 0 to 8, the All Users desktop and start menu
 * at 9 and 10, and Command Line at 11. Each member has an explicit value and a display Name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ShortcutLocationType
    {
        [EnumDescription(Name = "User Desktop", Description = "")]
        UserDesktop = 0,

        [EnumDescription(Name = "User Favorites", Description = "")]
        UserFavorites = 1,
        
        [EnumDescription(Name = "User Start Menu", Description = "")]
        UserStartMenu = 2,

        [EnumDescription(Name = "User Programs Group", Description = "")]
        UserProgramsGroup = 3,

        [EnumDescription(Name = "User Startup Group", Description = "")]
        UserStartupGroup = 4,

        [EnumDescription(Name = "User Send To", Description = "")]
        UserSendTo = 5,

        [EnumDescription(Name = "User Quick Launch Bar", Description = "")]
        UserQuickLaunchBar = 6,

        [EnumDescription(Name = "User Links", Description = "")]
        UserLinks = 7,

        /// <summary>
        /// This is the only member whose EnumDescription sets Disabled to true. Its value 8 stays
        /// in the sequence, so the members after it keep their numbers.
        /// </summary>
        [EnumDescription(Name = "User Network Places", Description = "", Disabled=true)]
        UserNetworkPlaces = 8,

        [EnumDescription(Name = "All Users Desktop", Description = "")]
        AllUsersDesktop = 9,

        [EnumDescription(Name = "All Users Start Menu", Description = "")]
        AllUsersStartMenu = 10,

        [EnumDescription(Name = "Command Line", Description = "")]
        CommandLine = 11,
    }
}
