/*
 * Names the configurable document, template, startup and recovery folders of the office
 * applications, each with a display name. Values are implicit, so numbers follow position:
 * WordSaveFolder is 0, ExcelSaveFolder is 5 and OfficeSharedTemplatesFolder is 13.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Because numbers are positional, reordering or inserting members renumbers every member after
    /// the change, and an unset field of this type reads as WordSaveFolder.
    /// </summary>
    public enum OfficeFolderType
    {
        [EnumDescription(Name = "Word Save Folder", Description = "")]
        WordSaveFolder,
        [EnumDescription(Name = "Word Clip Art Folder", Description = "")]
        WordClipArtFolder,
        [EnumDescription(Name = "Word Tools Folder", Description = "")]
        WordToolsFolder,
        [EnumDescription(Name = "Word AutoRecovery Folder", Description = "")]
        WordAutoRecoveryFolder,
        [EnumDescription(Name = "Word Startup Folder", Description = "")]
        WordStartupFolder,
        [EnumDescription(Name = "Excel Save Folder", Description = "")]
        ExcelSaveFolder,
        [EnumDescription(Name = "Excel Alternate Startup Folder", Description = "")]
        ExcelAlternateStartupFolder,
        [EnumDescription(Name = "Power Point Save Folder", Description = "")]
        PowerPointSaveFolder,
        [EnumDescription(Name = "Access Save Folder", Description = "")]
        AccessSaveFolder,
        [EnumDescription(Name = "Visio Save Folder", Description = "")]
        VisioSaveFolder,
        [EnumDescription(Name = "Publisher Publications Folder", Description = "")]
        PublisherPublicationsFolder,
        [EnumDescription(Name = "Publisher Pictures Folder", Description = "")]
        PublisherPicturesFolder,
        [EnumDescription(Name = "Office Templates Folder", Description = "")]
        OfficeTemplatesFolder,
        /// <summary>
        /// OfficeSharedTemplatesFolder, at 13, is the highest defined value.
        /// </summary>
        [EnumDescription(Name = "Office Shared Templates Folder", Description = "")]
        OfficeSharedTemplatesFolder
    }
}
