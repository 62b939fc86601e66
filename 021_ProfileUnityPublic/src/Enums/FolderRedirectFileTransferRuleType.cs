/*
 * Sets what happens to existing files when a folder is redirected: leave them, copy, move or sync
 * them to the new location, or sync without redirecting. Values are explicit from 0 to 4, and
 * NoChange, at 0, is the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FolderRedirectFileTransferRuleType
    {
        [EnumDescription(Name = "No Change", Description = "")]
        NoChange = 0,
        [EnumDescription(Name = "Copy to New Location", Description = "")]
        CopyToNewLocation = 1,
        [EnumDescription(Name = "Move to New Location", Description = "")]
        MoveToNewLocation = 2,
        [EnumDescription(Name = "Sync to New Location", Description = "")]
        SyncToNewLocation = 3,
        [EnumDescription(Name = "Sync Only - Don't Redirect", Description = "")]
        SyncOnly = 4
    }
}
