/*
 * Rule operations Merge 0, Replace 1 and Exclude 2.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RuleOperationType
    {
        [EnumDescription(Name = "Merge", Description = "")]
        Merge,

        [EnumDescription(Name = "Replace", Description = "")]
        Replace,

        [EnumDescription(Name = "Exclude", Description = "")]
        Exclude,
        /// <summary>
        /// Include is an alias for Merge at value 0, not a fourth operation.
        /// </summary>
        Include = Merge
    }
}
