/*
 * Lists drive-mapping actions with implicit values, so Map is 0 and the default, and
 * SharedVhdFile, the one member without a display attribute, is 3.
 */
using System.ComponentModel;

using System.Resources;
using ProfileUnity.Public.Attributes;


namespace ProfileUnity.Public.Enums
{
    public enum DriveMappingActionType
    {
        [EnumDescription(Name = "Map", Description = "")]
        Map,
        [EnumDescription(Name = "Disconnect", Description = "")]
        Disconnect,
        [EnumDescription(Name = "Disconnect All", Description = "")]
        DisconnectAll,
        SharedVhdFile
    }
}
