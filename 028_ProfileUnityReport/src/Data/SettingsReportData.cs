/*
 * Builds the "ProfileUnity Settings" report from a snapshot of server settings and related records
 * handed to the constructor. The constructor stores every input in a read-only property and then
 * calls Run, so the report's sections are already in Data when construction returns. Run turns
 * each area of configuration into a ReportSection with a header and one dictionary that maps a
 * display label to a display string. Multi-item values such as credentials, templates or cluster
 * nodes are flattened into one string, with entries separated by blank lines or line breaks. The
 * sections are appended to Data in one final call, and that order is the order they appear in the
 * report.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.Report.Data
{
    internal class SettingsReportData : ReportData
    {
        /// <summary>
        /// Takes every piece of data the report shows, so Run needs no other lookups except the
        /// base class's system details and the database backup folder. The lists are read with
        /// indexers, Count and LINQ, and most are used without a null check, so callers should pass
        /// empty lists rather than null. Licenses and LicenseInfos must each hold at least one
        /// entry, and Certificates must contain the active web certificate (see Run).
        /// </summary>
        public SettingsReportData(IHostProuSettings settings, IList<CloudCredential> cloudCredentials, X509Certificate2[] certificates, 
            IList<ICollection<IPulseSummary>> clusterStatus, FlexDiskServer flexDiskServer, IList<IVcCredentials> virtualCenters, 
            IList<IHorizonCredentials> horizonCreds, IList<Template> templates, IList<RolePermission> roles, 
            AzureADSettings directoryService, IList<User> users, IList<Group> userGroups, IList<ILicense> licenses, 
            IList<ILicenseInfo> licenseInfos, bool confidential, ProxySettings proxy, IList<LicenseServerContactAddress> licenseServers,
            AzureAppRegistration avdAzureAppRegistration, IEnumerable<IDatabaseBackupSchedule> databaseBackupSchedules)
        {
            Settings = settings;
            CloudCredentials = cloudCredentials;
            Certificates = certificates;
            ClusterStatus = clusterStatus;
            FlexDiskServer = flexDiskServer;
            VirtualCenters = virtualCenters;
            HorizonCreds = horizonCreds;
            Templates = templates;
            Roles = roles;
            DirectoryService = directoryService;
            Users = users;
            UserGroups = userGroups;
            Licenses = licenses;
            LicenseInfos = licenseInfos;
            Proxy = proxy;
            Confidential = confidential;
            LicenseServers = licenseServers;
            AvdAzureAppRegistration = avdAzureAppRegistration;
            DatabaseBackupSchedules = databaseBackupSchedules;

            // Run is called last because it reads every property assigned above; moving it earlier
            // would make it see unset properties.
            Run();
        }

        /// <summary>
        /// Inputs for the FlexDisk, templates, roles, directory, access management, license and
        /// proxy sections; each is set once by the constructor.
        /// </summary>
        private IList<IVcCredentials> VirtualCenters { get; }
        private IList<IHorizonCredentials> HorizonCreds { get; }
        private IList<Template> Templates { get; }
        private IList<RolePermission> Roles { get; }
        private AzureADSettings DirectoryService { get; }
        private IList<User> Users { get; }
        private IList<Group> UserGroups { get; }
        private IList<ILicense> Licenses { get; }
        private IList<ILicenseInfo> LicenseInfos { get; }
        private ProxySettings Proxy { get; }

        /// <summary>
        /// The main settings object feeds most sections; the other properties hold data kept
        /// outside it, such as certificates, cluster pulses and backup schedules.
        /// </summary>
        private IHostProuSettings Settings { get; }
        private IList<CloudCredential> CloudCredentials { get; }
        private X509Certificate2[] Certificates { get; }
        private IList<ICollection<IPulseSummary>> ClusterStatus { get; }
        private FlexDiskServer FlexDiskServer { get; }
        private IList<LicenseServerContactAddress> LicenseServers { get; }
        private AzureAppRegistration AvdAzureAppRegistration { get; }
        private IEnumerable<IDatabaseBackupSchedule> DatabaseBackupSchedules { get; }

        public override string ReportName => "ProfileUnity Settings";

        public override string SubjectName { get; }

        /// <summary>
        /// Builds every section in turn, then appends them all to Data in a fixed order. Each
        /// section is filled from the stored properties only, except the system details (from
        /// GetSystemDetails) and the backups list (read from the backups folder), so the method's
        /// only side effect is the final AddRange.
        /// </summary>
        private void Run()
        {
            var systemDetails = GetSystemDetails();

            var tabAudit = new ReportSection { Header = "Audit" };
            tabAudit.Objects.Add(new Dictionary<string, string>()
            {
                {"Enable Audit", Settings.Audit.Enable.ToString()},
                {"How Many Days of Records to Keep", Settings.Audit.DaysToKeep.ToString()},
            });

            var tabCloud = new ReportSection { Header = "Cloud" };
            // Each credential becomes "Name [TypeName]", one per line; an empty credential list
            // yields an empty string.
            var cloudCredentialEntries = CloudCredentials.Select(c => $"{c.Name} [{c.Type.GetName()}]");
            tabCloud.Objects.Add(new Dictionary<string, string>()
            {
                {"Cloud Credentials", string.Join(Environment.NewLine, cloudCredentialEntries)},
            });

            var tabGlobalVariables = new ReportSection { Header = "Global Variables" };
            // Each global variable becomes a "Key = Value" line.
            var vars = Settings.GlobalVariable.Variables.Select(i => $"{i.Key} = {i.Value}");
            tabGlobalVariables.Objects.Add(new Dictionary<string, string>()
            {
                {"Variables", string.Join(Environment.NewLine, vars)},
            });

            var tabPathOverrides = new ReportSection { Header = "Path Overrides" };
            tabPathOverrides.Objects.Add(new Dictionary<string, string>()
            {
                {"Path Overrides", string.Join("\r\n\r\n", Settings.PathOverrides.OverrideSettings.Select(o => $"Module Type: {o.ModuleType}\r\n" +
                                                                                                                $"Original Path: {o.OriginalPath}\r\n" +
                                                                                                                $"Replacement Path: {o.ReplacementPath}\r\n"))},
            });

            var tabClientSettings = new ReportSection { Header = "Client Settings" };
            // One block per profile disk group setting; a setting with no assignments is shown as
            // applying to all users, otherwise its assignment names are joined with commas. The
            // storage type line is fixed text and is not read from the setting.
            var groupSettingEntries = Settings.ProfileDisk.GroupSettings.Select(i => $"Groups: {(i.Assignments.Count < 1 ? "All Users" : string.Join(", ", i.Assignments.Select(a => a.Name)))}{Environment.NewLine}" +
                                                                                     $"Storage Type: Microsoft VHDX Image{Environment.NewLine}" +
                                                                                     $"Path: {i.Path.Coalesce("None")}{Environment.NewLine}" +
                                                                                     $"Secondary Path: {i.SecondaryPath.Coalesce("None")}{Environment.NewLine}" +
                                                                                     $"Size in GB: {i.SizeInGb}{Environment.NewLine}" +
                                                                                     $"Enable Compression: {i.EnableCompression}{Environment.NewLine}" +
                                                                                     $"Disk Type: {i.Type}");
            tabClientSettings.Objects.Add(new Dictionary<string, string>()
            {
                {"Assignments", string.Join($"{Environment.NewLine}{Environment.NewLine}", groupSettingEntries)},
                {"Communication Type", Settings.MessageQueuing.CommunicationType.GetName()},
                {"Deployment Path", Settings.ProfileDisk.DeploymentPath},
                {"Overwrite On Deploy", Settings.ProfileDisk.OverwriteOnDeploy.ToString()},
            });

            var tabTools = new ReportSection { Header = "ProfileUnity Tools" };
            tabTools.Objects.Add(new Dictionary<string, string>()
            {
                {"Deployment Path", Settings.ActiveDirectory.DeploymentPath},
                {"Overwrite On Deploy", Settings.ActiveDirectory.OverwriteFileOnDeployment.ToString()},
            });

            var tabLogs = new ReportSection { Header = "Service Logs" };
            tabLogs.Objects.Add(new Dictionary<string, string>()
            {
                {"Level of Logging", Settings.Logging.Level},
                {"Logging Path", Settings.Logging.Path},
            });

            var tabProxySettings = new ReportSection { Header = "Proxy" };
            // Only a manual proxy gets the detailed block; for any other type the entry holds just
            // the type name, and when Proxy is null the null-conditional makes the value null.
            if (Proxy != null && Proxy.Type == ProxyType.Manual)
            {
                var reportString = $"{Proxy.Type.GetName()}{Environment.NewLine}" +
                                   $"Address: {Proxy.Address}{Environment.NewLine}" +
                                   $"Port: {Proxy.Port}{Environment.NewLine}" +
                                   $"Use Authentication: {Proxy.UseAuthentication}{Environment.NewLine}";

                // Domain and username are added, indented, only when authentication is on; no
                // password field is written to the report.
                if (Proxy.UseAuthentication)
                {
                    reportString += $"   Domain: {Proxy.Domain}{Environment.NewLine}" +
                                    $"   Username: {Proxy.Username}{Environment.NewLine}";
                }

                tabProxySettings.Objects.Add(new Dictionary<string, string>()
                {
                    {"Proxy Settings", reportString},
                });
            }
            else
            {
                tabProxySettings.Objects.Add(new Dictionary<string, string>()
                {
                    {"Proxy Settings", Proxy?.Type.GetName()},
                });
            }

            var tabMisc = new ReportSection { Header = "Miscellaneous" };
            // Maps each certificate's lower-cased thumbprint to its friendly name for the SSL
            // lookup in the web services section. ToDictionary throws if two certificates share a
            // thumbprint or if a thumbprint is null, because a null key is not allowed.
            var localmachineRootCerts = Certificates.ToDictionary(c => c.Thumbprint?.ToLower(), c => c.FriendlyName);
            

            // Each "Hide … Module" flag is true when the hidden-modules collection contains that
            // module's short code; the codes are matched exactly as written.
            tabMisc.Objects.Add(new Dictionary<string, string>()
            {
                {"Hide INI Files Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("ini").ToString()},
                {"Hide Internet Explorer Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("ie").ToString()},
                {"Hide Internet Proxy Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("ip").ToString()},
                {"Hide Message Boxes Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("mb").ToString()},
                {"Hide Office File Locations Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("ofl").ToString()},
                {"Hide Office Options Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("oo").ToString()},
                {"Hide Outlook Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("o").ToString()},
                {"Hide Profile Cleanup Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("pc").ToString()},
                {"Hide Time Sync Module", Settings.Miscellaneous.HiddenConfigurationModules.Contains("ts").ToString()},
                {"Hide FlexDisk Management", Settings.Miscellaneous.HideFlexDiskManagement.ToString()},
                {"Hide Renvetor App Catalog", Settings.Miscellaneous.HideLwAppCatalog.ToString()},
                {"Active Directory Search Maximum Result Size", Settings.ActiveDirectory.SizeLimit.ToString()},
                {"Hide External Links", Settings.Miscellaneous.HideExternalWebLinks.ToString()},
                {"Enable Secure Banner Text", Settings.Miscellaneous.EnableSecureBannerText.ToString()},
                {"Secure Banner Text", Settings.Miscellaneous.GovModeBanner},
                {"Secure Login Banner Text", Settings.Miscellaneous.GovModeLoginBanner},
            });

            var tabWebService = new ReportSection { Header = "WebServices" };
            // The user-chosen certificate hash is preferred, with the default certificate hash
            // passed to Coalesce as the alternative.
            var hash = Settings.Web.UserCertificateHash.Coalesce(Settings.Web.CertificateHash);
            tabWebService.Objects.Add(new Dictionary<string, string>()
            {
                {"Port", Settings.Web.Port.ToString()},
                {"Session Timeout in Minutes", Settings.Web.WebSessionTimeoutInMinutes.ToString()},
                {"Configuration Lock Idle Timeout", Settings.Web.ConfigLockTimeoutInMinutes.ToString()},
                {"SSL Certificate", $"{localmachineRootCerts[hash.ToLower()]} [{hash}]"},
            });

            var tabDbBackups = new ReportSection { Header = "Database Backups" };
            // Reads archives from the relative "backups\" folder and lists each as "Created -
            // State"; the entries are joined with a comma and a line break.
            var backups = DatabaseUtility.GetBackupArchives(@"backups\").Select(b => $"{b.Created} - {b.State}");
            // Joining an empty sequence gives an empty string, which is what Coalesce receives
            // together with the "No backups" text.
            var backupsList = string.Join(", \r\n", backups).Coalesce("No backups");
            tabDbBackups.Objects.Add(new Dictionary<string, string>()
            {
                {"Backups", backupsList},
            });

            var tabInventory = new ReportSection { Header = "Inventory" };
            tabInventory.Objects.Add(new Dictionary<string, string>()
            {
                {"Automatically purge old inventory records", Settings.Inventory.AutoPurge.ToString()},
                {"How Many Days of Records to Keep", Settings.Inventory.DaysToKeep.ToString()},
                {"Configuration Revision Retention", Settings.Retention.ConfigurationRevisionsToKeep.ToString()},
            });

            var tabCluster = new ReportSection { Header = "Clustering" };
            // Numbers each site by its position in ClusterStatus, then keys a dictionary by that
            // index. Its value is the site's node blocks joined by blank lines. The three pulses
            // are read by position, so each node must carry at least three, labelled in the order
            // FlexDisk, license server, database.
            var clusters = ClusterStatus.Select((site, index) => new { site, index })
                .ToDictionary(item => item.index, item => string.Join("\r\n\r\n", item.site.Select(node =>
                $"SERVER: {node.Server}\r\n" +
                $"VERSION: {node.Version}\r\n" +
                $"FLEXDISK: {node.Pulses[0].State}\r\n" +
                $"LICENSE SERVER: {node.Pulses[1].State}\r\n" +
                $"DATABASE: {node.Pulses[2].State}\r\n" +
                $"COLLECTED: {node.TimeStamp}")));

            var groups = new List<string>();
            // Site numbers are shown from one, so index 0 becomes "SITE 1" under an underline.
            clusters.ForEach(g => groups.Add($"SITE {g.Key + 1}\r\n======\r\n{g.Value}"));
            tabCluster.Objects.Add(new Dictionary<string, string>()
            {
                {"Enable High Availability Mode", (Settings.Cluster.ClusterConfiguration != null).ToString()},
                {"Node Statuses", string.Join("\r\n\r\n", groups)},
            });

            var tabFlexDisk = new ReportSection { Header = "FlexDisk" };
            tabFlexDisk.Objects.Add(new Dictionary<string, string>()
            {
                {"Virtual Center Host", VirtualCenters.Count > 0 ? VirtualCenters[0].Host : "None"},
                {"Virtual Center Port", VirtualCenters.Count > 0 ? VirtualCenters[0].Port.ToString() : ""},
                {"Horizon Host", HorizonCreds.Count > 0 ? HorizonCreds[0].Host : "None"},
                {"Horizon Port", HorizonCreds.Count > 0 ? HorizonCreds[0].Port.ToString() : ""},
                {"FlexDisk Port", FlexDiskServer?.Port.ToString()},
            });

            var tabAvdAppAttach = new ReportSection { Header = "AVD App attach" };
            tabAvdAppAttach.Objects.Add(new Dictionary<string, string>()
            {
                {"App Registration Name", string.IsNullOrEmpty(Settings.AvdAppAttach.ClientId) ? "" : AvdAzureAppRegistration.TenantName},
                {"Subscription Name", Settings.AvdAppAttach.SubscriptionDisplayName},
                {"Resource Group Name", Settings.AvdAppAttach.ResourceGroupName},
                {"Host Pool Name", Settings.AvdAppAttach.HostPoolName},
                {"Location Name", Settings.AvdAppAttach.LocationDisplayName},
            });

            var tabLicenseReporting = new ReportSection { Header = "License Reporting" };
            tabLicenseReporting.Objects.Add(new Dictionary<string, string>()
            {
                {"How Many Days of Records to Keep", Settings.License.DaysToKeep.ToString()},
            });

            var tabNotifications = new ReportSection { Header = "Notifications" };
            tabNotifications.Objects.Add(new Dictionary<string, string>()
            {
                {"Enable Notifications", Settings.Notification.Enable.ToString()},
                {"Subject Prefix", Settings.Notification.SubjectPrefix},
                {"SMTP Host", Settings.Notification.SmtpHost},
                {"SMTP Port", Settings.Notification.SmtpPort.ToString()},
                {"Enable SSL/TLS", Settings.Notification.RequireSsl.ToString()},
                {"Sender Name", Settings.Notification.SenderName},
                {"Sender Email", Settings.Notification.SenderEmail},
                {"Notifications", string.Join("\r\n\r\n", Settings.Notification.Lists.Select(l => $"{l.Name}: {string.Join(", ", l.Addresses)}"))},
            });

            var tabReporting = new ReportSection { Header = "Reporting" };
            tabReporting.Objects.Add(new Dictionary<string, string>()
            {
                {"Enable Application Report caching (and timed updates) for configuration and active directory data", Settings.Report.EnableApplicationReportCaching.ToString()},
            });

            var tabLicServers = new ReportSection { Header = "License Servers" };
            tabLicServers.Objects.Add(new Dictionary<string, string>()
            {
                {"Servers",string.Join("\r\n\r\n", LicenseServers.Select(s => $"Server Address: {s.ServerAddress}\r\nPort: {s.Port}"))},
            });

            var tabTemplate = new ReportSection { Header = "Templates" };
            tabTemplate.Objects.Add(new Dictionary<string, string>()
            {
                {"Templates",string.Join("\r\n\r\n", Templates.Select(t => $"NAME: {t.Name}\r\n" +
                                                                           $"DESCRIPTION: {t.Description}\r\n" +
                                                                           $"CREATED: {t.DateCreated}\r\n" +
                                                                           $"MODIFIED: {t.DateLastModified}\r\n"))},
            });

            var tabAuthentication = new ReportSection { Header = "Authentication" };
            // The mode string is split on commas with no trimming or case folding, so the checks
            // below need exact matches. For example "basic,saml" gives Basic and SAML true, while
            // "basic, ldap" yields " ldap" and Domain reads false.
            var authTypes = Settings.Web.AuthenticationMode.Split(',').ToList();
            tabAuthentication.Objects.Add(new Dictionary<string, string>()
            {
                {"Basic", authTypes.Contains("basic").ToString()},
                {"Domain", authTypes.Contains("ldap").ToString()},
                {"Selected Domain", Settings.ActiveDirectory.Domain},
                {"SAML (Single Sign-On SSO)", authTypes.Contains("saml").ToString()},
                {"Secure domain communications using StartTLS", Settings.Web.UseStartTlsForUserValidation.ToString()},
                {"Enable CAC Secure Mode", Settings.Web.GovMode.ToString()},
                {"Enable CAC Certificate Revocation List Cache", Settings.Web.EnableCacCrlCache.ToString()},
            });

            var tabDirectory = new ReportSection { Header = "Directory Services" };
            tabDirectory.Objects.Add(new Dictionary<string, string>()
            {
                {"Directory Services",string.Join("\r\n\r\n",(DirectoryService.AppRegistrations ?? new List<AzureAppRegistration>()).Select(r => $"Tenant Name: {r.TenantName}\r\n" +
                                                                                                                                                $"Tenant ID: {r.TenantId}\r\n" +
                                                                                                                                                $"Client ID: {r.ClientId}\r\n" +
                                                                                                                                                $"Client Secret: {(Confidential ? r.ClientSecret : (string.IsNullOrEmpty(r.ClientSecret) ? "" : "********"))}\r\n"))},
            });

            var tabAccessManagement = new ReportSection { Header = "Access Management" };
            tabAccessManagement.Objects.Add(new Dictionary<string, string>()
            {
                {"Access Management",string.Join("\r\n\r\n", Users.OrderBy("Name").Select(r => $"Name: {r.Name}\r\n" +
                                                                                                $"Type: {r.Type}\r\n" +
                                                                                                $"Account Type: {UserGroups.FirstOrDefault(x => x.Id == r.GroupId)?.Name ?? ""}\r\n" +
                                                                                                $"Link To Ldap: {r.LinkToLdap}\r\n" +
                                                                                                $"Last Login: {(r.UserLogs.Count > 0 ? r.UserLogs[r.UserLogs.Count - 1].DateLogin.ToString() : "")}\r\n"))},
            });

            var tabRoles = new ReportSection { Header = "Roles" };
            tabRoles.Objects.Add(new Dictionary<string, string>()
            {
                { "Enabled", Settings.Role.Username.IsNotEmpty().ToString() },
                {"Roles",string.Join("\r\n\r\n", Roles.OrderBy("Sequence").Select(r => $"SEQUENCE: {r.Priority}\r\n" +
                                                                                       $"NAME: {r.Name}\r\n" +
                                                                                       $"DESCRIPTION: {r.Description}\r\n"))},
            });

            var tabLicense = new ReportSection { Header = "License" };
            // Only the first license and the first license info are reported; an empty list makes
            // either indexer throw before anything is added to Data.
            var license = Licenses[0];
            var info = LicenseInfos[0];
            tabLicense.Objects.Add(new Dictionary<string, string>()
            {
                { "Activation Code:", license.ActivationCode},
                { "Mode", license.Mode.GetName() },
                { "Organization", license.Organization },
                { "Contact Name", license.ContactName},
                { "Contact Email", license.ContactEmail},
                { "Contact Number", license.ContactNumber},
                { "Type", license.LicenseType},
                { "Product Type", license.ProductType.GetName()},
                { "Maximum Users", license.MaxUsers.ToString()},
                { "Users Licensed", info.UsedLicenses },
                { "License Expires", license.ValidUntil},

            });

            // Appends the sections in this order, which is the order they appear in the report;
            // system details come first, and a new section must be added here or it never reaches
            // Data.
            this.Data.AddRange(new List<ReportSection>
            {
                systemDetails,
                tabAudit,
                tabCloud,
                tabGlobalVariables,
                tabPathOverrides,
                tabClientSettings,
                tabTools,
                tabLogs,
                tabProxySettings,
                tabMisc,
                tabWebService,
                tabDbBackups,
                tabInventory,
                tabCluster,
                tabFlexDisk,
                tabAvdAppAttach,
                tabLicenseReporting,
                tabNotifications,
                tabReporting,
                tabLicServers,
                tabTemplate,
                tabAuthentication,
                tabDirectory,
                tabAccessManagement,
                tabRoles,
                tabLicense
            });
        }
    }
}
