/*
 * Three members with lowercase identifiers, fad 0, ps 1 and fr 2, each given a display Name
 * through its attribute.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PathOverrideModuleType
    {
        [EnumDescription(Name = "FlexApp", Description = "")]
        fad,

        [EnumDescription(Name = "Portability Settings", Description = "")]
        ps,

        [EnumDescription(Name = "Folder Redirection", Description = "")]
        fr
    }
}
