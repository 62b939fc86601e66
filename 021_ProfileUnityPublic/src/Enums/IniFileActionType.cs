/*
 * Edits applied to an INI file: write a value, delete a value or delete a whole section, numbered
 * 0 to 2 with WriteValue as the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum IniFileActionType
    {
        [EnumDescription(Name = "Write Value", Description = "")]
        WriteValue = 0,
        [EnumDescription(Name = "Delete Value", Description = "")]
        DeleteValue = 1,
        [EnumDescription(Name = "Delete Section", Description = "")]
        DeleteSection = 2
    }
}
