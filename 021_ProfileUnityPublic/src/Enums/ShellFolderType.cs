/*
 * Names shell folder locations, from Start Menu and Desktop to user folders such as Downloads and
 * Libraries, plus a Custom entry. Every member has an explicit value, and the values run without
 * gaps from 0 to 25. Each member carries an EnumDescription whose Name is a spaced display text
 * and whose Description is empty.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ShellFolderType
    {
        /// <summary>
        /// The values are written out, so members can be reordered in source without changing
        /// numbers that are already stored. A new member must take an unused number. StartMenu, at
        /// 0, is the enum's default value.
        /// </summary>
        [EnumDescription(Name = "Start Menu", Description = "")]
        StartMenu = 0,
        [EnumDescription(Name = "Program Group", Description = "")]
        ProgramGroup = 1,
        [EnumDescription(Name = "Startup Group", Description = "")]
        StartupGroup = 2,
        [EnumDescription(Name = "Desktop", Description = "")]
        Desktop = 3,
        [EnumDescription(Name = "Favorites", Description = "")]
        Favorites = 4,
        [EnumDescription(Name = "My Documents", Description = "")]
        MyDocuments = 5,
        [EnumDescription(Name = "My Pictures", Description = "")]
        MyPictures = 6,
        [EnumDescription(Name = "Cookies", Description = "")]
        Cookies = 7,
        [EnumDescription(Name = "History", Description = "")]
        History = 8,
        [EnumDescription(Name = "Recent", Description = "")]
        Recent = 9,
        [EnumDescription(Name = "Temporary Internet Files", Description = "")]
        TemporaryInternetFiles = 10,
        [EnumDescription(Name = "Send To", Description = "")]
        SendTo = 11,
        [EnumDescription(Name = "My Music", Description = "")]
        MyMusic = 12,
        [EnumDescription(Name = "My Videos", Description = "")]
        MyVideos = 13,
        [EnumDescription(Name = "Application Data", Description = "")]
        ApplicationData = 14,
        [EnumDescription(Name = "Local Application Data", Description = "")]
        LocalApplicationData = 15,
        [EnumDescription(Name = "Downloads", Description = "")]
        Downloads = 16,
        [EnumDescription(Name = "NetHood", Description = "")]
        NetHood = 17,
        [EnumDescription(Name = "PrintHood", Description = "")]
        PrintHood = 18,
        [EnumDescription(Name = "Templates", Description = "")]
        Templates = 19,
        [EnumDescription(Name = "Links", Description = "")]
        Links = 20,
        [EnumDescription(Name = "Contacts", Description = "")]
        Contacts = 21,
        [EnumDescription(Name = "Searches", Description = "")]
        Searches = 22,
        [EnumDescription(Name = "Roaming Tiles", Description = "")]
        RoamingTiles = 23,
        [EnumDescription(Name = "Libraries", Description = "")]
        Libraries = 24,
        /// <summary>
        /// Custom holds the highest value, 25, so a member added after it needs 26 to keep the
        /// range contiguous.
        /// </summary>
        [EnumDescription(Name = "Custom", Description = "")]
        Custom = 25,
    }
}
