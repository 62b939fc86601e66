/*
 * Ways to match an installer, numbered Contains 0 to Signed 5. Each member's Description says
 * which property of the installer is compared.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PrivilegeElevationMatchType
    {
        [EnumDescription(Name = "Contains", Description = "Path to installer contains")]
        Contains,

        [EnumDescription(Name = "Equals", Description = "Full Path to installer")]
        Equals,

        /// <summary>
        /// Per its Description, Hash compares a SHA256 value. StartsWith (3) and EndsWith (4) are
        /// path tests declared after it.
        /// </summary>
        [EnumDescription(Name = "Hash", Description = "SHA256 hash of installer")]
        Hash,

        [EnumDescription(Name = "Starts With", Description = "Path to installer starts with")]
        StartsWith,

        [EnumDescription(Name = "Ends With", Description = "Path to installer ends with")]
        EndsWith,

        [EnumDescription(Name = "Signed", Description = "Digital signature signer of installer")]
        Signed
    }
}
