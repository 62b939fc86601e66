/*
 * Archive output formats numbered in declaration order, from SevenZip 0 to XZ 5.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum OutArchiveFormat
    {
        /// <summary>
        /// An identifier cannot start with a digit, so the member is SevenZip while its attribute
        /// Name is 7z.
        /// </summary>
        [EnumDescription(Name = "7z", Description = "")]
        SevenZip,

        [EnumDescription(Name = "Zip", Description = "")]
        Zip,

        [EnumDescription(Name = "BZip2", Description = "")]
        BZip2,

        [EnumDescription(Name = "GZip", Description = "")]
        GZip,

        [EnumDescription(Name = "Tar", Description = "")]
        Tar,

        [EnumDescription(Name = "XZ", Description = "")]
        XZ
    }
}
