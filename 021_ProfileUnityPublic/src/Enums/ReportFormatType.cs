/*
 * Report outputs Pdf 0 and Text 1, so an unset field holds Pdf.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum ReportFormatType
    {
        [EnumDescription(Name = "Portable Document Format (PDF)", Description = "")]
        Pdf,

        [EnumDescription(Name = "Text", Description = "")]
        Text
    }
}
