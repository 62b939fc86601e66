/*
 * Actions on MAPI mail profiles, numbered explicitly from 0 to 5: create a profile always or only
 * under a condition, or delete one profile, all of them, or all but the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum MapiProfileActionType
    {

        [EnumDescription(Name = "Create Profile", Description = "")]
        CreateProfile = 0,
        /// <summary>
        /// The two conditional creates differ in scope: value 1 skips when any profile exists,
        /// while value 2 skips only when a profile with the same name exists.
        /// </summary>
        [EnumDescription(Name = "Create - Only if No Profiles Exist", Description = "")]
        CreateOnlyWhenNoProfiles = 1,
        [EnumDescription(Name = "Create - Only if No Profile Exist with this Name", Description = "")]
        CreateOnlyWhenNoProfileWithSameName = 2,
        [EnumDescription(Name = "Delete Profile", Description = "")]
        DeleteProfile = 3,
        [EnumDescription(Name = "Delete All Profiles", Description = "")]
        DeleteAllProfiles = 4,
        [EnumDescription(Name = "Delete All Profiles - Except Default Profile", Description = "")]
        DeleteAllProfilesExceptDefault = 5

        
    }
}
