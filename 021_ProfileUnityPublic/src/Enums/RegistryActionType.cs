/*
 * Registry edits with explicit values 0 to 3, so reordering the lines keeps each number.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RegistryActionType
    {
        /// <summary>
        /// Create is labeled Add Value and pairs with DeleteValue, while AddKey and DeleteKey act
        /// on keys.
        /// </summary>
        [EnumDescription(Name = "Add Value", Description = "")]
        Create = 0,

        [EnumDescription(Name = "Delete Value", Description = "")]
        DeleteValue = 1,

        [EnumDescription(Name = "Add Key", Description = "")]
        AddKey = 2,

        [EnumDescription(Name = "Delete Key", Description = "")]
        DeleteKey = 3
    }
}
