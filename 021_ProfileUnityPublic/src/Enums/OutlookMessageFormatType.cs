/*
 * Outlook message formats with implicit values NoChange 0, Html 1, RichText 2 and PlainText 3.
 * Zero, the default for an unset field, means no change.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum OutlookMessageFormatType
    {
        [EnumDescription(Name = "No Change", Description = "")]
        NoChange,

        [EnumDescription(Name = "HTML", Description = "")]
        Html,

        [EnumDescription(Name = "Rich Text", Description = "")]
        RichText,

        [EnumDescription(Name = "Plain Text", Description = "")]
        PlainText
    }
}
