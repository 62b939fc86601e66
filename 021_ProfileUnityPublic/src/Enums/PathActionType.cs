/*
 * Two path actions, Append 0 and Overwrite 1, so an unset field defaults to Append.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PathActionType
    {
        [EnumDescription(Name = "Append", Description = "")]
        Append,

        [EnumDescription(Name = "Overwrite", Description = "")]
        Overwrite
    }
}
