/*
 * User shell locations named by their attribute labels and numbered UserDesktop 0 through
 * UserQuickLaunchBar 6 in declaration order.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpLocationType
    {
        [EnumDescription(Name = "User Desktop", Description = "")]
        UserDesktop,

        [EnumDescription(Name = "User Favorites", Description = "")]
        UserFavorites,

        /// <summary>
        /// Values are implicit, so inserting a location before UserQuickLaunchBar renumbers every
        /// later member and changes what stored numbers mean.
        /// </summary>
        [EnumDescription(Name = "User Start Menu", Description = "")]
        UserStartMenu,

        [EnumDescription(Name = "User Programs Group", Description = "")]
        UserProgramsGroup,

        [EnumDescription(Name = "User Startup Group", Description = "")]
        UserStartupGroup,

        [EnumDescription(Name = "User Send To", Description = "")]
        UserSendTo,

        [EnumDescription(Name = "User Quick Launch Bar", Description = "")]
        UserQuickLaunchBar
    }
}
