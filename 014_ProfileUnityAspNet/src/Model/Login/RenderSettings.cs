/*
 * Carries the flags and text used for rendering, such as license and banner state, plus permission
 * checks computed from Claims and Permissions. Most values are set by callers; the Can*
 * properties, IsAdmin, LinkToLdap and HideUpdateAvailableImage are recomputed on every read from
 * the two string lists and RolesEnabled. Claims and Permissions start as empty lists, so a fresh
 * instance is not admin and every Can* property is false.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.Login
{
    public class RenderSettings
    {
        public string BuildLabel => "BETA";
        public bool BuildLabelHidden => BuildLabel.IsEmpty();
        public bool IsTrial { get; set; }
        public bool IsTrialExpired { get; set; }
        public bool IsProUOnly { get; set; }
        public bool IsFlexOnly { get; set; }
        public bool IsLegacyLicense { get; set; }
        public string LegacyLicenseBanner { get; set; }
        public bool IsLicenseExpiring { get; set; }
        public string LicenseExpiringBanner { get; set; }
        public bool IsMongoLegacyVersion { get; set; }
        public string MongoVersionBanner { get; set; }
        public bool IsEphemeralExpired { get; set; }
        public bool IsRabbitInstalled { get; set; }
        /// <summary>
        /// An admin always passes; anyone else needs the exact, case-sensitive permission string
        /// plus RolesEnabled and the link-to-ldap claim, because &amp;&amp; binds tighter than the
        /// conditional. Example: Claims ["link-to-ldap"], Permissions ["update-filter"] and
        /// RolesEnabled true give CanUpdateFilter true and CanUpdateRuleset false.
        /// </summary>
        public bool CanUpdateConfiguration => IsAdmin ? true : Permissions.Any(c => c.Equals("update-configuration")) && RolesEnabled && LinkToLdap;
        public bool CanUpdateFilter => IsAdmin ? true : Permissions.Any(c => c.Equals("update-filter")) && RolesEnabled && LinkToLdap;
        public bool CanUpdateRuleset => IsAdmin ? true : Permissions.Any(c => c.Equals("update-ruleset")) && RolesEnabled && LinkToLdap;
        /// <summary>
        /// For a non-admin, the Any also succeeds on its first element when any of the four
        /// inventory sub-permissions holds, which can only happen with a non-empty Permissions
        /// list; RolesEnabled and the link-to-ldap claim are still required.
        /// </summary>
        public bool CanUpdateInventoryManagement => IsAdmin ? true : Permissions.Any(c => c.Equals("update-inventory-management") || CanImportFlexAppInventory || CanDisableFlexAppInventory || CanEnableFlexAppInventory || CanDeleteFlexAppInventory) && RolesEnabled && LinkToLdap;
        public bool CanImportFlexAppInventory => IsAdmin ? true : Permissions.Any(c => c.Equals("update-inventory-management-import-flexapp-inventory")) && RolesEnabled && LinkToLdap;
        public bool CanDisableFlexAppInventory => IsAdmin ? true : Permissions.Any(c => c.Equals("update-inventory-management-disable-flexapp-inventory")) && RolesEnabled && LinkToLdap;
        public bool CanEnableFlexAppInventory => IsAdmin ? true : Permissions.Any(c => c.Equals("update-inventory-management-enable-flexapp-inventory")) && RolesEnabled && LinkToLdap;
        public bool CanDeleteFlexAppInventory => IsAdmin ? true : Permissions.Any(c => c.Equals("update-inventory-management-delete-flexapp-inventory")) && RolesEnabled && LinkToLdap;
        public bool Debug { get; set; }
        public bool GovMode { get; set; }
        public bool HideExternalWebLinks { get; set; }
        public bool EnableSecureBannerText { get; set; }
        public string GovModeBanner { get; set; }
        public string GovModeLoginBanner { get; set; }
        /// <summary>
        /// Claim matches use exact string equality, so "Admin" does not count.
        /// </summary>
        public bool IsAdmin => Claims.Any(x => x.Equals("admin"));
        public bool LinkToLdap => Claims.Any(x => x.Equals("link-to-ldap"));
        public bool RolesEnabled { get; set; }
        public bool SecurityPolicyAgreed { get; set; }
        /// <summary>
        /// Taken from the UTC clock on each access, so around the new year it can differ from the
        /// local year.
        /// </summary>
        public int Year => System.DateTime.UtcNow.Year;
        public bool ChangeUserPassword { get; set; }
        public bool SetDeploymentPath { get; set; }
        public bool HideLwAppCatalog { get; set; }
        public bool HideFlexDiskManagement { get; set; }
        /// <summary>
        /// True for every non-admin, and for admins as well when GovMode is on.
        /// </summary>
        public bool HideUpdateAvailableImage => !IsAdmin || GovMode;
        public bool EnableFullStory { get; set; }
        public bool Saml { get; set; }
        public string SamlIdProvider { get; set; }
        public List<string> Claims { get; set; } = new List<string>();
        public string Language { get; set; } = "en";
        public List<string> Permissions { get; set; } = new List<string>();
    }
}
