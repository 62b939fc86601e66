/*
 * Office suite versions with explicit values from 0 to 9 in release order, so a higher number
 * means a later version.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum OfficeVersionType
    {
        /// <summary>
        /// AutoDetect is 0, the default for an unset value; Office95 through OfficeXp (1 to 4) are
        /// marked Disabled in their attributes, which leaves 5 to 9 as the enabled fixed versions.
        /// </summary>
        [EnumDescription(Name = "Auto Detect")]
        AutoDetect = 0,
        [EnumDescription(Name = "Office 95", Disabled = true)]
        Office95 = 1,
        [EnumDescription(Name = "Office 97", Disabled = true)]
        Office97 = 2,
        [EnumDescription(Name = "Office 2000", Disabled = true)]
        Office2000 = 3,
        [EnumDescription(Name = "Office XP", Disabled = true)]
        OfficeXp = 4,
        [EnumDescription(Name = "Office 2003")]
        Office2003 = 5,
        [EnumDescription(Name = "Office 2007")]
        Office2007 = 6,
        [EnumDescription(Name = "Office 2010")]
        Office2010 = 7,
        [EnumDescription(Name = "Office 2013")]
        Office2013 = 8,
        [EnumDescription(Name = "Office 2016")]
        Office2016 = 9
    }
}
