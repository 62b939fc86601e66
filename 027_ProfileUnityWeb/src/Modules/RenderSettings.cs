using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Web.Modules
{
    public class RenderSettings
    {
        /// <summary>
        /// Label to indicate a build of the product should a version be desired
        /// </summary>
        public string BuildLabel => "BETA";

        /// <summary>
        /// Determines if the BuildLabel banner in views should be hidden or not
        /// </summary>
        public bool BuildLabelHidden => BuildLabel.IsEmpty();

        /// <summary>
        /// Display a trial banner
        /// </summary>
        public bool IsTrial { get; set; }

        /// <summary>
        /// True if the trial period has expired
        /// </summary>
        public bool IsTrialExpired { get; set; }

        /// <summary>
        /// True if the current logged in user is viewing a ProU 7.1 UI and they only have a ProU license installed (no FlexApp)
        /// </summary>
        public bool IsProUOnly { get; set; }
        
        /// <summary>
        /// True if the current logged in user is viewing a ProU 7.1 UI and they only have a FlexApp license installed (no ProU)
        /// </summary>
        public bool IsFlexOnly { get; set; }

        /// <summary>
        /// Display a license banner
        /// </summary>
        public bool IsLegacyLicense { get; set; } = false;

        /// <summary>
        /// A little banner to display if "IsLegacyLicense" is true. Informs customers they are using a legacy license type.
        /// This should be set every single time a dashboard request is made
        /// </summary>
        public string LegacyLicenseBanner { get; set; }

        /// <summary>
        /// True if the license on them machine is due to expire in the next 30 days
        /// </summary>
        public bool IsLicenseExpiring { get; set; } = false;

        /// <summary>
        /// Little message that displays a banner of how soon a license will expire. 
        /// This should be set every single time a dashboard request is made
        /// </summary>
        public string LicenseExpiringBanner { get; set; }

        /// <see cref="IsMongoLegacyVersion"/>
        public bool IsMongoLegacyVersion { get; set; }

        /// <see cref="MongoVersionBanner"/>
        public string MongoVersionBanner { get; set; }

        /// <summary>
        /// Indicates if the ephemeral 24 hour window has expired and the license needs to be validated or updated
        /// </summary>
        public bool IsEphemeralExpired { get; set; }

        /// <summary>
        /// Indicates if Rabbit MQ is installed on this machine.  Used to disable the scheduler features if its not available
        /// </summary>
        public bool IsRabbitInstalled { get; set; }

        /// <summary>
        /// Claims of the logged in user.
        /// </summary>
        public IEnumerable<string> Claims { get; set; } = new List<string>();
       
        /// <summary>
        /// Indicates if the current logged on user can modify configuration
        /// </summary>
        public bool CanUpdateConfiguration => IsAdmin || Permissions.Any(c => c.Equals("update-configuration")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can modify the filter
        /// </summary>
        public bool CanUpdateFilter => IsAdmin || Permissions.Any(c => c.Equals("update-filter")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can modify the ruleset
        /// </summary>
        public bool CanUpdateRuleset => IsAdmin || Permissions.Any(c => c.Equals("update-ruleset")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can modify the inventory management section
        /// </summary>
        public bool CanUpdateInventoryManagement => IsAdmin || Permissions.Any(c => c.Equals("update-inventory-management") || CanImportFlexAppInventory || CanDisableFlexAppInventory || CanEnableFlexAppInventory || CanDeleteFlexAppInventory) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can import flexapp inventory
        /// </summary>
        public bool CanImportFlexAppInventory => IsAdmin || Permissions.Any(c => c.Equals("update-inventory-management-import-flexapp-inventory")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can disable flexapp inventory
        /// </summary>
        public bool CanDisableFlexAppInventory => IsAdmin || Permissions.Any(c => c.Equals("update-inventory-management-disable-flexapp-inventory")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can enable flexapp inventory
        /// </summary>
        public bool CanEnableFlexAppInventory => IsAdmin || Permissions.Any(c => c.Equals("update-inventory-management-enable-flexapp-inventory")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// Indicates if the current logged on user can delete flexapp inventory.
        /// </summary>
        public bool CanDeleteFlexAppInventory => IsAdmin || Permissions.Any(c => c.Equals("update-inventory-management-delete-flexapp-inventory")) && RolesEnabled && LinkToLdap;

        /// <summary>
        /// True if the messages and exceptions should be displayed in the views
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// True if GovMode is installed on the server, false otherwise
        /// </summary>
        public bool GovMode { get; set; }

        /// <summary>
        /// True if URL to external sites should be removed
        /// </summary>
        public bool HideExternalWebLinks { get; set; }

        /// <summary>
        /// True if "security policy" is set in the registry (i.e. tampering with appearance text)
        /// </summary>
        public bool EnableSecureBannerText { get; set; }

        /// <summary>
        /// Text that should be displayed in the UPGRADE Banner, generally appended to "This system is for the ......"
        /// </summary>
        public string GovModeBanner { get; set; }

        /// <summary>
        /// Text that should be displayed in the STARTUP/LOGIN Banner, generally appended to "This system is for the ......"
        /// </summary>
        public string GovModeLoginBanner { get; set; }

        /// <summary>
        /// True if the logged on user has the 'admin' claim, false otherwise
        /// </summary>
        public bool IsAdmin => Claims.Any(c => c.Equals("admin"));

        /// <summary>
        /// True if the logged on user has the 'link-to-ldap' claim, false otherwise
        /// </summary>
        public bool LinkToLdap => Claims.Any(c => c.Equals("link-to-ldap"));

        /// <summary>
        /// True if the logged on user has the 'permissions' granted false otherwise
        /// </summary>
        public List<string> Permissions { get; set; } = new List<string>();

        /// <summary>
        /// Enables roles if the client wants to use them
        /// </summary>
        public bool RolesEnabled { get; set; }

        /// <summary>
        /// Allows the user to self agree to warnings made during dashboard load
        /// </summary>
        public bool SecurityPolicyAgreed { get; set; } = false;

        /// <summary>
        /// Year (For copyright display)
        /// </summary>
        public int Year => DateTime.UtcNow.Year;
        
        /// <summary>
        /// Constant reference to the current language being used
        /// </summary>
        public string Language { get; set; } = "en";

        /// <summary>
        /// If true, will show the select priority list and user can change priority
        /// </summary>
        public bool ChangeUserPassword { get; set; } = false;

        /// <summary>
        /// If true, will show auto-configure option
        /// </summary>
        public bool SetDeploymentPath { get; set; } = false;

        /// <summary>
        /// When false, will show the LW App Catalog in the navigation bar. This value is set through the registry - only LW_Hidelwappcatalog
        /// </summary>
        public bool HideLwAppCatalog { get; set; } = false;

        /// <summary>
        /// When false, will show the LW Flex Disk Management in the navigation bar. This value is set through the registry
        /// </summary>
        public bool HideFlexDiskManagement { get; set; } = false;

        /// <summary>
        /// Hides the upgrade image in the top right of console if the user is not admin or in gov mode env
        /// </summary>
        public bool HideUpdateAvailableImage => !IsAdmin || GovMode;

        /// <summary>
        /// Enables FullStory.com if client desires using it
        /// </summary>
        public bool EnableFullStory { get; set; } = false;

        /// <summary>
        /// True if SAML is enabled for this install, false otherwise.
        /// </summary>
        public bool Saml { get; set; } = false;

        /// <summary>
        /// If SAML integration is configured, this will be an identifier for the SAML provider that was selected
        /// to populate the custom login button text/img on the login page.
        /// </summary>
        public string SamlIdProvider { get; set; } = null;
    }
}
