/*
 * License product kinds with explicit numbers and display names; NotAvailable at 0 is the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum LicenseProductType
    {
        [EnumDescription(Name = "Not Available", Description = "There are no licenses available to determine type.")]
        NotAvailable = 0,
        [EnumDescription(Name = "ProfileUnity Only", Description = "")]
        ProU = 1,
        [EnumDescription(Name = "FlexApp Only", Description = "")]
        FlexApp = 2,
        [EnumDescription(Name = "ProU+FlexApp", Description = "")]
        ProUFlexApp = 3,
        /// <summary>
        /// Aliases reuse the numbers above, so Both equals ProUFlexApp (3) and Unknown equals
        /// NotAvailable (0); the last member, 4, is the only new number here and has no display
        /// attribute.
        /// </summary>
        ProfileUnity = ProU, Dia = FlexApp, Both = ProUFlexApp, ProfileUnityAndFlexApp = ProUFlexApp, Unknown = NotAvailable,
        Amazon = 4
    }
}
