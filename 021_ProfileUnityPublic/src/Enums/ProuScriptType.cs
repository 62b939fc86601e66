/*
 * Script versions Legacy 0 and Current 1. Per their Descriptions, Current always builds the newest
 * version while Legacy holds the old one.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum ProuScriptType
    {
        [EnumDescription(Name = "Legacy", Description = "Contains the old version of ProfileUnity Script.")]
        Legacy,

        [EnumDescription(Name = "Current", Description = "This version always builds the newest version.")]
        Current
    }
}
