/*
 * Names the special user and system folders that a folder setting can target, plus a Custom
 * choice, each with a display name through EnumDescription. No value is written out, so each
 * member's number is its position counting from zero: ApplicationData is 0, UserProfile is 11 and
 * Custom is 28.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Because numbers follow position, inserting a member anywhere before Custom renumbers every
    /// member after it, so new folders go at the end or need explicit values.
    /// </summary>
    public enum FilesystemFolderType
    {
        /// <summary>
        /// ApplicationData is 0, so an unset field of this type reads as ApplicationData rather
        /// than as no folder.
        /// </summary>
        [EnumDescription(Name = "Application Data", Description = "")]
        ApplicationData,
        [EnumDescription(Name = "Cookies", Description = "")]
        Cookies,
        [EnumDescription(Name = "Desktop", Description = "")]
        Desktop,
        [EnumDescription(Name = "Favorites", Description = "")]
        Favorites,
        [EnumDescription(Name = "History", Description = "")]
        History,
        [EnumDescription(Name = "My Documents", Description = "")]
        MyDocuments,
        [EnumDescription(Name = "Program Group", Description = "")]
        ProgramGroup,
        [EnumDescription(Name = "Recent", Description = "")]
        Recent,
        [EnumDescription(Name = "Send To", Description = "")]
        SendTo,
        [EnumDescription(Name = "Start Menu", Description = "")]
        StartMenu,
        [EnumDescription(Name = "Startup Group", Description = "")]
        StartupGroup,
        [EnumDescription(Name = "User Profile", Description = "")]
        UserProfile,
        [EnumDescription(Name = "Local Application Data", Description = "")]
        LocalApplicationData,
        [EnumDescription(Name = "Program Files", Description = "")]
        ProgramFiles,
        [EnumDescription(Name = "System Drive", Description = "")]
        SystemDrive,
        [EnumDescription(Name = "System Root", Description = "")]
        SystemRoot,
        [EnumDescription(Name = "My Music", Description = "")]
        MyMusic,
        [EnumDescription(Name = "My Pictures", Description = "")]
        MyPictures,
        [EnumDescription(Name = "My Video", Description = "")]
        MyVideo,
        [EnumDescription(Name = "Temporary Internet Files", Description = "")]
        TemporaryInternetFiles,
        [EnumDescription(Name = "NetHood", Description = "")]
        NetHood,
        [EnumDescription(Name = "PrintHood", Description = "")]
        PrintHood,
        [EnumDescription(Name = "Templates", Description = "")]
        Templates,
        [EnumDescription(Name = "Links", Description = "")]
        Links,
        [EnumDescription(Name = "Contacts", Description = "")]
        Contacts,
        [EnumDescription(Name = "Searches", Description = "")]
        Searches,
        [EnumDescription(Name = "Roaming Tiles", Description = "")]
        RoamingTiles,
        [EnumDescription(Name = "Libraries", Description = "")]
        Libraries,
        /// <summary>
        /// Custom, at 28, is the one member not tied to a named folder; any path it stands for has
        /// to come from outside this enum.
        /// </summary>
        [EnumDescription(Name = "Custom", Description = "")]
        Custom
    }
}
