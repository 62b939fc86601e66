/*
 * Registry scopes Tree 0, Key 1 and Value 2, ordered from the broadest to the narrowest.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RegistryScopeType
    {
        [EnumDescription(Name = "Tree", Description = "")]
        Tree,

        [EnumDescription(Name = "Key", Description = "")]
        Key,

        [EnumDescription(Name = "Value", Description = "")]
        Value
    }
}
