/*
 * Turns a ProfileUnity configuration into the text of a legacy agent script, and AES-encrypts that
 * text when asked. Run stamps the time, writes a comment header and a :config opener, then calls
 * one builder per module. Each builder copies its module list, sorts it by Sequence, drops
 * disabled entries and entries whose filter is disabled, and writes one indexed line per entry,
 * then a summary line and a field-name line. While the module builders run, GetFilterId and
 * GetPortabilitySettings collect every referenced filter and portability ruleset into instance
 * dictionaries, so the Filters and Portability Rulesets sections can only be built afterwards,
 * even though they come before the modules in the output. Finally every {name} placeholder from
 * the variables map is replaced, ignoring case, across the whole text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Script;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.WindowsManagement;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Legacy.Script
{
    /// <summary>
    ///     A script writer.
    /// </summary>
    internal class LegacyScriptWriter : ILegacyScriptWriter
    {
        #region Fields

        private readonly Uri _apiAddress;
        /// <summary>
        /// Source of every module list, the global settings and the header's name, comments and
        /// dates; the writer only reads from it.
        /// </summary>
        private readonly Configuration _configuration;
        /// <summary>
        /// Filters keyed by Id. GetFilterId fills it as module and global-setting lines are
        /// written, and GetFilters reads it back. When an Id is already present, the Filter object
        /// seen first is the one kept.
        /// </summary>
        private readonly IDictionary<string, Filter> _filters;
        /// <summary>
        /// Filter ids appended in the order GetFilterId first meets each filter, once per Id,
        /// alongside the matching _filters entry.
        /// </summary>
        private readonly IList<string> _legacyFilterIds;
        /// <summary>
        /// Ruleset ids appended in the order GetPortabilitySettings first meets each ruleset, once
        /// per Id.
        /// </summary>
        private readonly IList<string> _legacyPortabilityRulesetIds;
        /// <summary>
        /// Rulesets keyed by Id. GetPortabilitySettings collects them from enabled portability
        /// settings, and GetPortabilityRulesets writes them out. Like _filters, nothing in Run
        /// clears it.
        /// </summary>
        private readonly IDictionary<string, PortabilityRuleset> _portabilityRulesets;
        /// <summary>
        /// Placeholder names and their values; Run replaces each {name} in the finished script
        /// before any encryption.
        /// </summary>
        private readonly Dictionary<string, string> _variables;
        /// <summary>
        /// Path override settings used by ApplyPathOverride for FlexApp DIA VHD paths, folder
        /// redirection targets and portability save paths.
        /// </summary>
        private readonly IPathOverrideProuSettings _pathOverrides;
        /// <summary>
        /// Expands enabled administrative templates into registry-style entries for the ADMX
        /// section.
        /// </summary>
        private readonly IAdministrativeTemplateManager _administrativeTemplateManager;
        /// <summary>
        /// Queried by GetEncryptedAppRegistrationSecret to find the app registration behind a
        /// filter rule's client id.
        /// </summary>
        private readonly IAzureCommon _azureCommon;
        /// <summary>
        /// Set at the start of each Run and printed as the script creation time in the header.
        /// </summary>
        private DateTime _runTime;

        #endregion

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="LegacyScriptWriter" /> class.
        /// </summary>
        /// <param name="configuration">
        ///     The configuration.
        /// </param>
        /// <param name="apiAddress">
        ///     The API address.
        /// </param>
        /// <param name="variables">
        ///     The variables.
        /// </param>
        /// <param name="pathOverrides">The path overrides.</param>
        /// <param name="administrativeTemplateManager">The administrative template manager.</param>
        public LegacyScriptWriter(Configuration configuration, Uri apiAddress, Dictionary<string, string> variables, IPathOverrideProuSettings pathOverrides, IAdministrativeTemplateManager administrativeTemplateManager, IAzureCommon azureCommon)
        {
            // The lookup collections start empty for each instance and are only filled during Run,
            // so a second Run on the same instance starts with the filters and rulesets gathered
            // by the first.
            _legacyFilterIds = new List<string>();
            _legacyPortabilityRulesetIds = new List<string>();
            _filters = new Dictionary<string, Filter>();
            _portabilityRulesets = new Dictionary<string, PortabilityRuleset>();
            _administrativeTemplateManager = administrativeTemplateManager;
            _azureCommon = azureCommon;
            // The remaining inputs are stored as given, with no null checks; a missing
            // configuration would only surface once Run reads from it.
            _configuration = configuration;
            _apiAddress = apiAddress;
            _variables = variables;
            _pathOverrides = pathOverrides;
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Runs the script creation process.
        /// </summary>
        /// <param name="encrypt">
        ///     Whether or not to encrypt the output.
        /// </param>
        /// <returns>
        ///     A string value containing the generated script.
        /// </returns>
        public string Run(bool encrypt)
        {
            // Stamped before GetHeader runs, because the header prints this value. DateTime.Now
            // gives local time, which the header formats with the invariant culture.
            _runTime = DateTime.Now;

            #region Script Output

            // Build the script.
            var scriptOutput = new System.Text.StringBuilder();
            // The header consists of comment lines only, so it contributes no settings to the
            // script.
            scriptOutput.Append(this.GetHeader());
            // Opens the configuration block that GetEndScriptConfiguration closes as the final
            // section.
            scriptOutput.Append(this.GetBeginScriptConfiguration());

            // The collection initializer calls every module builder right here, in this order,
            // before anything below runs. The order matters: the builders register filters through
            // GetFilterId and rulesets through GetPortabilitySettings, and GetFilters and
            // GetPortabilityRulesets only see what was registered by then. Building the module
            // text first and appending it later lets the filter and ruleset definitions precede,
            // in the output, the modules that refer to them.
            var tasks = new List<string>
            {
                GetGlobalSettings(),
                GetPrivilegeElevations(),
                GetApplicationRestrictions(),
                GetAppstreamApps(),
                GetFlexAppOnes(),
                GetMsixApps(),
                GetAppVApps(),
                GetFlexAppDias(),
                GetVirtualDisks(),
                GetPrinterInstalls(),
                GetPrinters(),
                GetDriveMappings(),
                GetPortabilitySettings(),
                GetProfileCleanups(),
                GetUserDefinedAliases(),
                GetUserDefinedScripts(),
                GetApplicationLaunchers(),
                GetEnvironmentVariables(),
                GetFolderRedirections(),
                GetIniFiles(),
                GetInternetExplorers(),
                GetInternetProxies(),
                GetInventories(),
                GetMessageBoxes(),
                GetOfficeFileLocations(),
                GetOfficeOptions(),
                GetOutlooks(),
                GetPaths(),
                GetRdpClients(),
                GetRegistries(),
                GetRegistryRedirections(),
                GetAdministrativeTemplates(),
                GetShortcuts(),
                GetThinApps(),
                GetTimeSyncs(),
                GetTriggerPoints(),
                GetWindowsOptions(),
                GetFileAssociations()
            };

            // This runs only after the tasks list is built, so _filters now holds every filter
            // referenced by a written module entry or by an enabled global require, log or
            // cache-throttle filter.
            scriptOutput.Append(this.GetFilters());
            // Likewise written only after GetPortabilitySettings has collected the rulesets of the
            // enabled portability settings.
            scriptOutput.Append(this.GetPortabilityRulesets());

            // Module text is appended in the order the builders were listed, which is the order
            // the sections appear in the script.
            foreach (var task in tasks)
                scriptOutput.Append(task);

            // Closes the block opened by GetBeginScriptConfiguration; it is the last section
            // written before placeholder replacement.
            scriptOutput.Append(GetEndScriptConfiguration());
            #endregion

            #region Output Variable Replacement
            // Each variable is applied in turn to the result of the previous one, using the key
            // inside braces as a regular expression with IgnoreCase. Example: with Domain mapped
            // to CORP, both {domain} and {DOMAIN} become CORP. Because the key is a regex pattern
            // and the value a regex replacement string, characters such as a dot in a key or a
            // dollar sign in a value keep their regex meaning. Header text such as the
            // configuration name is replaced too.
            var output = _variables.Aggregate(scriptOutput.ToString(),
                (current, variable) => Regex.Replace(current, "{" + variable.Key + "}", variable.Value,
                    RegexOptions.IgnoreCase));
            // Encryption covers the text after placeholder replacement, so substituted values are
            // encrypted as well; drive credentials and filter secrets inside it were already
            // encrypted on their own.
            if (encrypt)
                output = output.AesEncrypt();
            #endregion

            return output;

        }

        /// <summary>
        ///     Gets the application launchers script.
        /// </summary>
        private string GetApplicationLaunchers()
        {
            // The section text starts with the boxed title. The reference builder separately
            // gathers one out string per written launcher for the summary line.
            var applicationLaunchersScript = new System.Text.StringBuilder(this.WriteTitleBox("Application Launcher"));
            System.Text.StringBuilder applicationLauncherReference = new System.Text.StringBuilder();
            int index = 0;
            // ToList copies the configuration's collection, so sorting does not reorder the
            // configuration itself. List.Sort is not stable, so launchers with equal Sequence may
            // come out in either order.
            var applicationLaunchers = _configuration.ApplicationLaunchers.ToList();
            applicationLaunchers.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (ApplicationLauncher applicationLauncher in applicationLaunchers)
            {
                // Disabled launchers are dropped entirely: no row is written, no index is used and
                // no filter is registered.
                if (applicationLauncher.Disabled)
                    continue;

                // A launcher whose filter is disabled is dropped the same way. A null filter
                // passes this check and becomes the default id below.
                if (applicationLauncher.Filter != null && applicationLauncher.Filter.Disabled)
                    continue;

                // Registers the filter for the Filters section on first use and returns its Id, or
                // "1" when the launcher has no filter.
                string filterId = GetFilterId(applicationLauncher.Filter);

                // Fourteen values, in the order the app_field line names them. SpecificDate is
                // written as two-digit month, two-digit day and four-digit year with the invariant
                // culture, and becomes an empty string when not set.
                applicationLaunchersScript.Append(
                    ScriptHelper.Get.WithSection("app")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            applicationLauncher.Filespec,
                            applicationLauncher.Arguments,
                            applicationLauncher.Timing,
                            applicationLauncher.HideProgress,
                            applicationLauncher.RunAsync,
                            applicationLauncher.Schedule,
                            applicationLauncher.DayOfWeek,
                            applicationLauncher.DayOfMonth,
                            applicationLauncher.SpecificDate?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "",
                            applicationLauncher.Frequency,
                            applicationLauncher.Uid,
                            applicationLauncher.TrackingPath,
                            applicationLauncher.Deelevate
                        )
                        .WriteLine(out var applicationLauncherValue)
                );

                // Builds a comma-separated list of the row out strings: the first is appended bare
                // and each later one with a leading ", ", so rows r0, r1 and r2 give "r0, r1, r2".
                applicationLauncherReference.Append(index == 0 ? applicationLauncherValue : ", {0}".F(applicationLauncherValue));
                // Only written rows advance the index, so indexes run 0, 1, 2 and so on without
                // gaps, even when entries are skipped.
                index++;
            }

            // With no written rows, neither the summary nor the field line is written; only the
            // title box and the trailing blank line remain.
            if (applicationLauncherReference.Length > 0)
            {
                // Summary line for the whole section: the joined out strings are passed as one
                // value with quoting turned off.
                applicationLaunchersScript.Append(
                    ScriptHelper.Get.WithSection("app")
                        .WithValues(applicationLauncherReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Column names for the launcher rows. Their count and order must match the
                // fourteen values written per row, because the two are paired by position.
                applicationLaunchersScript.Append(
                    ScriptHelper.Get.WithSection("app_field")
                        .WithValues(
                            "filter_id", "app_filespec", "app_arguments", "app_timing", "app_hide", "app_async", "app_schedule", "app_weekly", "app_monthly", "app_date", "app_frequency", "app_uid", "app_tracking", "deelevate"
                        )
                        .WriteLine()
                );
            }

            // An empty ScriptHelper line separates this section from the next one.
            applicationLaunchersScript.Append(ScriptHelper.Get.WriteLine());
            return applicationLaunchersScript.ToString();
        }

        /// <summary>
        ///     Gets the application restrictions script.
        /// </summary>
        private string GetApplicationRestrictions()
        {
            // Same layout as the launcher section, under the "App Restriction" title and the
            // apprestriction section name.
            var applicationRestrictionsScript = new System.Text.StringBuilder(this.WriteTitleBox("App Restriction"));
            System.Text.StringBuilder applicationRestrictionReference = new System.Text.StringBuilder();
            int index = 0;
            // The sorted copy sets the order of the rows in the script.
            var applicationRestrictions = _configuration.ApplicationRestrictions.ToList();
            applicationRestrictions.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (ApplicationRestriction applicationRestriction in applicationRestrictions)
            {
                // Skipped entries use no index, so the next restriction that is written takes that
                // index.
                if (applicationRestriction.Disabled)
                    continue;

                // Entries tied to a disabled filter are left out, and this entry does not register
                // that filter.
                if (applicationRestriction.Filter != null && applicationRestriction.Filter.Disabled)
                    continue;

                // A null filter yields "1"; otherwise the filter is added to _filters if it is not
                // already there.
                string filterId = GetFilterId(applicationRestriction.Filter);
                // Six values per row: filter id, action, match, value, hide flag and the Programs
                // and Features name, paired with the six apprestriction_field names.
                applicationRestrictionsScript.Append(
                    ScriptHelper.Get.WithSection("apprestriction")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            applicationRestriction.Action,
                            applicationRestriction.Match,
                            applicationRestriction.Value,
                            applicationRestriction.HideApplication,
                            applicationRestriction.ProgramsAndFeaturesName)
                        .WriteLine(out var applicationRestrictionValue)
                );

                // The first row is appended bare and later ones after ", ".
                applicationRestrictionReference.Append(index == 0 ? applicationRestrictionValue : ", {0}".F(applicationRestrictionValue));
                index++;
            }

            // The summary and field lines appear only when at least one restriction was written.
            if (applicationRestrictionReference.Length > 0)
            {
                applicationRestrictionsScript.Append(
                    ScriptHelper.Get.WithSection("apprestriction")
                        .WithValues(applicationRestrictionReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // The names pair with the row values by position; for example, the second value,
                // Action, is labelled list_type, and the third, Match, is labelled operation.
                applicationRestrictionsScript.Append(
                    ScriptHelper.Get.WithSection("apprestriction_field")
                        .WithValues("filter_id", "list_type", "operation", "value", "hide_app", "prog_feature_name")
                        .WriteLine()
                );
            }
            // The trailing blank line is written even when the section has no rows.
            applicationRestrictionsScript.Append(ScriptHelper.Get.WriteLine());
            return applicationRestrictionsScript.ToString();
        }

        /// <summary>
        ///     Gets the MSIX apps script.
        /// </summary>
        private string GetMsixApps()
        {
            // MSIX rows carry filter id, package path, action and local cache override path.
            var msixAppsScript = new System.Text.StringBuilder(this.WriteTitleBox("MSIX App"));
            System.Text.StringBuilder msixAppReference = new System.Text.StringBuilder();
            int index = 0;

            // A copy of the MSIX list, ordered by Sequence.
            var msixApps = _configuration.MsixApps.ToList();
            msixApps.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (MsixApp msixApp in msixApps)
            {
                // Disabled packages, and packages behind a disabled filter, are skipped before
                // GetFilterId runs, so this entry does not pull their filters into the Filters
                // section.
                if (msixApp.Disabled)
                    continue;

                if (msixApp.Filter != null && msixApp.Filter.Disabled)
                    continue;

                string filterId = GetFilterId(msixApp.Filter);

                // The package path and cache override are written as configured; no path override
                // is applied here, unlike FlexApp DIA VHD paths.
                msixAppsScript.Append(
                    ScriptHelper.Get.WithSection("msixapp")
                        .WithIndex(index)
                        .WithValues(filterId, msixApp.Path, msixApp.Action, msixApp.LocalCacheOverridePath)
                        .WriteLine(out var msixAppValue)
                );

                // Collects the row out strings into the comma-separated summary.
                msixAppReference.Append(index == 0 ? msixAppValue : ", {0}".F(msixAppValue));
                index++;
            }

            // Skipped when every MSIX entry was filtered out or the list is empty.
            if (msixAppReference.Length > 0)
            {
                msixAppsScript.Append(
                    ScriptHelper.Get.WithSection("msixapp")
                        .WithValues(msixAppReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Four field names for the four row values, in the same order.
                msixAppsScript.Append(
                    ScriptHelper.Get.WithSection("msixapp_field")
                        .WithValues("filter_id", "msixapp_path", "msixapp_action", "msixapp_localcacheoverridepath")
                        .WriteLine()
                );
            }
            // Blank separator line, written unconditionally.
            msixAppsScript.Append(ScriptHelper.Get.WriteLine());
            return msixAppsScript.ToString();
        }

        /// <summary>
        ///     Gets the app-V apps script.
        /// </summary>
        private string GetAppVApps()
        {
            // App-V rows add deployment and user configuration files to the path, action and cache
            // override columns used by MSIX.
            var appVAppsScript = new System.Text.StringBuilder(this.WriteTitleBox("App-V App"));

            var appVAppReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy, so the configuration's own collection keeps its order.
            var appVApps = _configuration.AppVApps.ToList();
            appVApps.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (AppVApp appVApp in appVApps)
            {
                // Disabled App-V entries produce no row and use no index.
                if (appVApp.Disabled)
                    continue;

                if (appVApp.Filter != null && appVApp.Filter.Disabled)
                    continue;

                // Registers the filter, or yields "1" when there is none.
                string filterId = GetFilterId(appVApp.Filter);

                // Six values; the two configuration file paths are written exactly as configured.
                appVAppsScript.Append(
                    ScriptHelper.Get.WithSection("appvapp")
                        .WithIndex(index)
                        .WithValues(filterId, appVApp.Path, appVApp.Action, appVApp.LocalCacheOverridePath, appVApp.DeploymentConfigurationFile, appVApp.UserConfigurationFile)
                        .WriteLine(out var appVAppValue)
                );

                // First out string bare, later ones after a comma and a space.
                appVAppReference.Append(index == 0 ? appVAppValue : ", {0}".F(appVAppValue));
                index++;
            }

            // No summary or field line when nothing was written.
            if (appVAppReference.Length > 0)
            {
                appVAppsScript.Append(
                    ScriptHelper.Get.WithSection("appvapp")
                        .WithValues(appVAppReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // appvapp_field lists the six column names in the same order as the row values.
                appVAppsScript.Append(
                    ScriptHelper.Get.WithSection("appvapp_field")
                        .WithValues("filter_id", "appvapp_path", "appvapp_action", "appvapp_localcacheoverridepath", "appvapp_deploymentconfigurationfile", "appvapp_userconfigurationfile")
                        .WriteLine()
                );
            }
            // Section separator.
            appVAppsScript.Append(ScriptHelper.Get.WriteLine());
            return appVAppsScript.ToString();
        }

        /// <summary>
        ///     Gets the appstream apps script.
        /// </summary>
        private string GetAppstreamApps()
        {
            // AppStream rows describe a launch target: name, target, arguments, start folder, icon
            // file and icon index.
            var appstreamAppsScript = new System.Text.StringBuilder(this.WriteTitleBox("AppStream App"));

            var appstreamAppReference = new System.Text.StringBuilder();
            int index = 0;

            // Ordered by Sequence on a copy of the list.
            var appstreamApps = _configuration.AppstreamApps.ToList();
            appstreamApps.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (AppstreamApp appstreamApp in appstreamApps)
            {
                // Disabled entries and entries with a disabled filter are left out before any
                // filter is registered.
                if (appstreamApp.Disabled)
                    continue;

                if (appstreamApp.Filter != null && appstreamApp.Filter.Disabled)
                    continue;

                // Filter id for the row, or "1" when there is no filter.
                string filterId = GetFilterId(appstreamApp.Filter);

                // Seven values, with IconIndex last to pair with appstreamapp_icon_index.
                appstreamAppsScript.Append(
                    ScriptHelper.Get.WithSection("appstreamapp")
                        .WithIndex(index)
                        .WithValues(filterId,
                            appstreamApp.Name,
                            appstreamApp.Target,
                            appstreamApp.Arguments,
                            appstreamApp.StartIn,
                            appstreamApp.Icon,
                            appstreamApp.IconIndex)
                        .WriteLine(out var appstreamAppValue)
                );

                // Summary list grows by one out string per written row.
                appstreamAppReference.Append(index == 0 ? appstreamAppValue : ", {0}".F(appstreamAppValue));
                index++;
            }

            // The summary and field names are only written for a non-empty section.
            if (appstreamAppReference.Length > 0)
            {
                appstreamAppsScript.Append(
                    ScriptHelper.Get.WithSection("appstreamapp")
                        .WithValues(appstreamAppReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Seven names, position for position with the row values.
                appstreamAppsScript.Append(
                    ScriptHelper.Get.WithSection("appstreamapp_field")
                        .WithValues(
                            "filter_id", "appstreamapp_name", "appstreamapp_target", "appstreamapp_target_arguments", "appstreamapp_start_folder", "appstreamapp_icon_file", "appstreamapp_icon_index"
                        )
                        .WriteLine()
                );
            }
            // Blank separator after the section.
            appstreamAppsScript.Append(ScriptHelper.Get.WriteLine());
            return appstreamAppsScript.ToString();
        }

        /// <summary>
        ///     Gets the flex app ones script.
        /// </summary>
        private string GetFlexAppOnes()
        {
            // FlexApp One rows carry path, action, click-to-layer, debug, local cache override and
            // extra command-line options.
            var flexAppOnesScript = new System.Text.StringBuilder(this.WriteTitleBox("FlexApp One"));
            System.Text.StringBuilder flexAppOneReference = new System.Text.StringBuilder();
            int index = 0;

            // Copy sorted by Sequence.
            var flexAppOnes = _configuration.FlexAppOnes.ToList();
            flexAppOnes.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (FlexAppOne flexAppOne in flexAppOnes)
            {
                // Disabled FlexApp One entries are not written.
                if (flexAppOne.Disabled)
                    continue;

                if (flexAppOne.Filter != null && flexAppOne.Filter.Disabled)
                    continue;

                // Registers the entry's filter on first use.
                string filterId = GetFilterId(flexAppOne.Filter);

                // Seven values paired by position with the flexappone_field names; the path is
                // written without any path override.
                flexAppOnesScript.Append(
                    ScriptHelper.Get.WithSection("flexappone")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            flexAppOne.Path,
                            flexAppOne.Action,
                            flexAppOne.ClickToLayer,
                            flexAppOne.Debug,
                            flexAppOne.LocalCachePathOverride,
                            flexAppOne.OtherCommandLineOptions)
                        .WriteLine(out var flexAppOneValue)
                );

                // The comma joining keeps the first out string without a leading separator.
                flexAppOneReference.Append(index == 0 ? flexAppOneValue : ", {0}".F(flexAppOneValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (flexAppOneReference.Length > 0)
            {
                flexAppOnesScript.Append(
                    ScriptHelper.Get.WithSection("flexappone")
                        .WithValues(flexAppOneReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Names in row order, ending with the extra command-line options column.
                flexAppOnesScript.Append(
                    ScriptHelper.Get.WithSection("flexappone_field")
                        .WithValues(
                            "filter_id", "flexappone_path", "flexappone_action", "flexappone_click_to_layer", "flexappone_debug", "flexappone_local_cache_path_override", "flexappone_other_command_line_options"
                        )
                        .WriteLine());
            }

            // Blank separator line.
            flexAppOnesScript.Append(ScriptHelper.Get.WriteLine());
            return flexAppOnesScript.ToString();
        }

        /// <summary>
        ///     Gets the begin script configuration script.
        /// </summary>
        private string GetBeginScriptConfiguration()
        {
            // A boxed title followed by a single unquoted ":config" line, with no section name or
            // index.
            var beginScriptConfigurationScript = new System.Text.StringBuilder(this.WriteTitleBox("Begin Script Configuration"));
            beginScriptConfigurationScript.Append(ScriptHelper.Get.DoNotQuoteValues().WithValues(":config").WriteLine());
            // Blank line after the opener.
            beginScriptConfigurationScript.Append(ScriptHelper.Get.WriteLine());
            return beginScriptConfigurationScript.ToString();
        }

        /// <summary>
        ///     Gets the drive mappings script.
        /// </summary>
        private string GetDriveMappings()
        {
            // Drive mapping rows carry mapping options plus a username and password, each written
            // either encrypted or empty.
            var driveMappingsScript = new System.Text.StringBuilder(this.WriteTitleBox("Drive Mapping"));


            var driveMappingReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy of the drive mappings.
            var driveMappings = _configuration.DriveMappings.ToList();
            driveMappings.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (DriveMapping driveMapping in driveMappings)
            {
                // Disabled mappings are dropped before their filter is looked at.
                if (driveMapping.Disabled)
                    continue;

                if (driveMapping.Filter != null && driveMapping.Filter.Disabled)
                    continue;

                // Filter id for the row, registering the filter if it is new.
                string filterId = GetFilterId(driveMapping.Filter);

                // Eleven values. The last two pass through EncryptDriveUserOrPassIfNeeded, and
                // both use IsPasswordEncrypted, so the username is treated according to the
                // password's encryption flag.
                driveMappingsScript.Append(
                    ScriptHelper.Get.WithSection("drives")
                        .WithIndex(index)
                        .WithValues(filterId, driveMapping.Action, driveMapping.ProcessActionPostLogin, driveMapping.DisconnectBeforeMapping, driveMapping.HideDrive, driveMapping.DriveLetter, driveMapping.MapPersistent, driveMapping.UncPath, driveMapping.ExplorerLabel, EncryptDriveUserOrPassIfNeeded(driveMapping.DriveUsername, driveMapping.IsPasswordEncrypted), EncryptDriveUserOrPassIfNeeded(driveMapping.DrivePassword, driveMapping.IsPasswordEncrypted))
                        .WriteLine(out var driveMappingValue)
                );

                // Appends this row's out string to the comma-separated summary.
                driveMappingReference.Append(index == 0 ? driveMappingValue : ", {0}".F(driveMappingValue));
                index++;
            }

            // An empty drive section keeps only its title and blank line.
            if (driveMappingReference.Length > 0)
            {
                driveMappingsScript.Append(
                    ScriptHelper.Get.WithSection("drives")
                        .WithValues(driveMappingReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // drives_field names username and password as the last two columns, matching the
                // two encrypted values.
                driveMappingsScript.Append(
                    ScriptHelper.Get.WithSection("drives_field")
                        .WithValues("filter_id", "drive_action", "process_action_post_login", "disconnect_first", "hide_drive", "drive_letter", "map_persistent", "unc_path", "explorer_label", "username", "password")
                        .WriteLine()
                );
            }

            // Section separator.
            driveMappingsScript.Append(ScriptHelper.Get.WriteLine());
            return driveMappingsScript.ToString();
        }

        /// <summary>
        /// Prepares one drive credential for the script. Example: ("  ", false) gives an empty
        /// string, ("pw", true) gives "pw" unchanged, and ("pw", false) gives the AesEncrypt form
        /// of "pw".
        /// </summary>
        private object EncryptDriveUserOrPassIfNeeded(string driveUserOrPass, bool isUserAndPassEncrypted)
        {
            // Null, empty or whitespace-only input gives an empty string, whatever the flag says.
            if (string.IsNullOrWhiteSpace(driveUserOrPass))
                return "";

            // When the flag says the value is already encrypted, it is passed through so it is not
            // encrypted a second time.
            if (isUserAndPassEncrypted)
                return driveUserOrPass;

            return driveUserOrPass.AesEncrypt();
        }

        /// <summary>
        ///     Gets the end script configuration script.
        /// </summary>
        private string GetEndScriptConfiguration()
        {
            // Writes the unquoted "return" line that ends the block opened by ":config".
            var endScriptConfigurationScript = new System.Text.StringBuilder(this.WriteTitleBox("End Script Configuration"));
            endScriptConfigurationScript.Append(ScriptHelper.Get.DoNotQuoteValues().WithValues("return").WriteLine());
            endScriptConfigurationScript.Append(ScriptHelper.Get.WriteLine());
            return endScriptConfigurationScript.ToString();
        }

        /// <summary>
        ///     Gets the environment variables script.
        /// </summary>
        private string GetEnvironmentVariables()
        {
            // Each row carries filter id, variable name, value and variable type.
            var environmentVariablesScript = new System.Text.StringBuilder(this.WriteTitleBox("Environment Vars"));

            var variableReference = new System.Text.StringBuilder();
            int index = 0;

            // Copy sorted by Sequence.
            var environmentVariables = _configuration.EnvironmentVariables.ToList();
            environmentVariables.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (EnvironmentVariable variable in environmentVariables)
            {
                // Disabled variables and variables with a disabled filter are left out.
                if (variable.Disabled)
                    continue;

                if (variable.Filter != null && variable.Filter.Disabled)
                    continue;

                // Registers the filter or yields "1".
                string filterId = GetFilterId(variable.Filter);

                // Names and values are written as configured; any {name} placeholder in them is
                // replaced later in Run, like the rest of the script.
                environmentVariablesScript.Append(
                    ScriptHelper.Get.WithSection("vars")
                        .WithIndex(index)
                        .WithValues(filterId, variable.Variable, variable.Value, variable.VariableType)
                        .WriteLine(out var variableValue)
                );

                // Joins the row out strings with ", ".
                variableReference.Append(index == 0 ? variableValue : ", {0}".F(variableValue));
                index++;
            }

            // Summary and field lines only for a non-empty section.
            if (variableReference.Length > 0)
            {
                environmentVariablesScript.Append(
                    ScriptHelper.Get.WithSection("vars")
                        .WithValues(variableReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Four names matching the four values.
                environmentVariablesScript.Append(
                    ScriptHelper.Get.WithSection("vars_field")
                        .WithValues("filter_id", "variable", "value", "variable_type")
                        .WriteLine()
                );
            }

            // Blank separator.
            environmentVariablesScript.Append(ScriptHelper.Get.WriteLine());
            return environmentVariablesScript.ToString();
        }

        /// <summary>
        ///     Gets the individual filters filtersScript within this configuration.
        /// </summary>
        private string GetFilters()
        {
            // Writes one group of lines per registered filter, then the filter, filter_aggregate
            // and filter_id summaries. Only filters that GetFilterId registered during the module
            // builders appear, so this must run after them. Every registered filter is written;
            // Disabled is not checked here.
            var filtersScript = new System.Text.StringBuilder(this.WriteTitleBox("Filters"));
            // scriptValueReference gathers the out string of each filter's combined line;
            // ruleAggregateReference gathers each filter's aggregate as a quoted integer.
            var scriptValueReference = new System.Text.StringBuilder();
            var ruleAggregateReference = new System.Text.StringBuilder();
            int index = 0;
            // Iterates _filters.Values, while the filter_id line below uses _filters.Keys. A
            // Dictionary enumerates keys and values in matching order, so position n in both
            // refers to the same filter.
            foreach (var filter in _filters.Values)
            {
                // Four parallel lists are built for each filter: condition types, match types,
                // values and app registration secrets, each made of individually written entries
                // joined by commas.
                var conditionTypes = new System.Text.StringBuilder();
                var matchTypes = new System.Text.StringBuilder();
                var values = new System.Text.StringBuilder();
                var appRegistrationSecrets = new System.Text.StringBuilder();

                // ruleIndex is shared by the explicit rules and all four flag loops, so only the
                // filter's very first entry goes in without a leading comma.
                var ruleIndex = 0;

                // Explicit rules come first and each adds one entry to all four lists, so their
                // positions in filter_secret line up with filter_type, filter_match and
                // filter_value.
                foreach (var filterRule in filter.FilterRules)
                {
                    // Each part is formatted by a bare ScriptHelper Write call, with no section or
                    // index, and the parts are then joined by hand.
                    var conditionType = ScriptHelper.Get.WithValues(filterRule.ConditionType).Write();
                    var matchType = ScriptHelper.Get.WithValues(filterRule.MatchType).Write();
                    var value = ScriptHelper.Get.WithValues(filterRule.Value).Write();
                    // The secret is resolved from the rule's client id; rules without one pass
                    // null.
                    var appRegistrationSecret = ScriptHelper.Get.WithValues(GetEncryptedAppRegistrationSecret(filterRule.ClientId)).Write();
                    // The first entry is added alone and every later one gets ", " in front, so
                    // three entries end up as x, y, z.
                    conditionTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(conditionType));
                    matchTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(matchType));
                    values.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(value));
                    appRegistrationSecrets.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(appRegistrationSecret));
                    ruleIndex++;
                }

                // Each flag returned by GetFlags for MachineClasses becomes an extra condition
                // with match type 0 and value 1. These add entries to the first three lists but
                // not to the secrets list.
                foreach (var machineClass in filter.MachineClasses.GetFlags())
                {
                    var conditionType = ScriptHelper.Get.WithValues(machineClass).Write();
                    var matchType = ScriptHelper.Get.WithValues(0).Write();
                    var value = ScriptHelper.Get.WithValues(1).Write();
                    conditionTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(conditionType));
                    matchTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(matchType));
                    values.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(value));
                    ruleIndex++;
                }

                // SystemEvents flags are appended the same way, after the machine classes,
                // continuing the shared ruleIndex.
                foreach (var systemClass in filter.SystemEvents.GetFlags())
                {
                    var conditionType = ScriptHelper.Get.WithValues(systemClass).Write();
                    var matchType = ScriptHelper.Get.WithValues(0).Write();
                    var value = ScriptHelper.Get.WithValues(1).Write();
                    conditionTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(conditionType));
                    matchTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(matchType));
                    values.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(value));
                    ruleIndex++;
                }

                // Operating system flags follow, with the same fixed match type 0 and value 1.
                foreach (var operatingSystem in filter.OperatingSystems.GetFlags())
                {
                    var conditionType = ScriptHelper.Get.WithValues(operatingSystem).Write();
                    var matchType = ScriptHelper.Get.WithValues(0).Write();
                    var value = ScriptHelper.Get.WithValues(1).Write();
                    conditionTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(conditionType));
                    matchTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(matchType));
                    values.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(value));
                    ruleIndex++;
                }

                // Connection flags come last. Example: one explicit rule plus one machine class
                // and one connection flag gives three condition, match and value entries but only
                // one secret entry.
                foreach (var clientType in filter.Connections.GetFlags())
                {
                    var conditionType = ScriptHelper.Get.WithValues(clientType).Write();
                    var matchType = ScriptHelper.Get.WithValues(0).Write();
                    var value = ScriptHelper.Get.WithValues(1).Write();
                    conditionTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(conditionType));
                    matchTypes.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(matchType));
                    values.Append((ruleIndex == 0 ? "{0}" : ", {0}").F(value));
                    ruleIndex++;
                }

                // Receives the out string of the combined filter line for the summary.
                string scriptValue;
                // Name and Id are written as a pair under filter_name with this filter's index.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_name")
                        .WithIndex(index)
                        .WithValues(filter.Name, filter.Id)
                        .WriteLine()
                );

                // The joined condition list is passed as the StringBuilder itself, with quoting
                // off, because each entry was already formatted above; its out string feeds the
                // combined line.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_type")
                        .WithIndex(index)
                        .WithValues(conditionTypes)
                        .DoNotQuoteValues()
                        .WriteLine(out var conditionTypesString)
                );

                // Match types are handled like the condition list.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_match")
                        .WithIndex(index)
                        .WithValues(matchTypes)
                        .DoNotQuoteValues()
                        .WriteLine(out var matchTypesString)
                );

                // Values are handled like the condition list.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_value")
                        .WithIndex(index)
                        .WithValues(values)
                        .DoNotQuoteValues()
                        .WriteLine(out var valuesString)
                );

                // The secrets list, which is shorter than the others when flag conditions were
                // added.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_secret")
                        .WithIndex(index)
                        .WithValues(appRegistrationSecrets)
                        .DoNotQuoteValues()
                        .WriteLine(out var appRegistrationSecretsString)
                );

                // The combined line for this filter refers to the four out strings in the order
                // type, match, value, secret.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter")
                        .WithIndex(index)
                        .WithValues(conditionTypesString, matchTypesString, valuesString, appRegistrationSecretsString)
                        .DoNotQuoteValues()
                        .WriteLine(out scriptValue)
                );

                // The summary list of combined lines, comma-separated after the first.
                scriptValueReference.Append(index == 0 ? scriptValue : ", {0}".F(scriptValue));

                // RuleAggregate is cast to its integer value and quoted by hand, since the summary
                // is written with quoting off. Two filters with aggregate values 0 and 1 give "0",
                // "1".
                ruleAggregateReference.Append(index == 0 ? "\"{0}\"".F((int)filter.RuleAggregate) : ", \"{0}\"".F((int)filter.RuleAggregate));
                // The index advances for every filter, because no filter is skipped in this loop.
                index++;
            }

            // The summaries are written only when at least one filter was registered.
            if (_filters.Values.Count > 0)
            {
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter")
                        .WithValues(scriptValueReference)
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // filter_aggregate lists one quoted aggregate per filter, in the same order as the
                // filter summary.
                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_aggregate")
                        .WithValues(ruleAggregateReference)
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // The keys are copied to an array and converted element by element to object, so
                // each id is passed as a separate value. Unlike the other summaries, this line
                // keeps quoting on.
                var keys = new string[_filters.Keys.Count];
                _filters.Keys.CopyTo(keys, 0);

                filtersScript.Append(
                    ScriptHelper.Get.WithSection("filter_id")
                        .WithValues(Array.ConvertAll(keys, input => (object)input))
                        .WriteLine()
                );
            }

            // Blank separator after the filter definitions.
            filtersScript.Append(ScriptHelper.Get.WriteLine());
            return filtersScript.ToString();
        }

        /// <summary>
        /// Produces the encrypted credentials for a filter rule that names an Azure client id. It
        /// returns null when the id is null or empty, or when no enabled app registration is found.
        /// </summary>
        private string GetEncryptedAppRegistrationSecret(string azureClientId)
        {
            if (string.IsNullOrEmpty(azureClientId))
                return null;

            // Takes the first registration returned for the id that is not disabled; a null result
            // from GetAppRegistrations is treated like an empty one.
            var appRegistration = _azureCommon.GetAppRegistrations(azureClientId, false)?.FirstOrDefault(x => !x.Disabled);
            if (appRegistration != null)
            {
                // The stored secret is decrypted first, so the payload carries the plain secret.
                // If AesDecrypt throws, the stored value is used as it is.
                var clientSecret = appRegistration.ClientSecret;
                try
                {
                    clientSecret = clientSecret.AesDecrypt();
                }
                catch { }
                // Tenant id, client id, the secret and the cloud type are serialized to JSON, and
                // the whole JSON string is AES-encrypted, so the script holds one opaque string
                // per rule.
                return new
                {
                    appRegistration.TenantId,
                    appRegistration.ClientId,
                    ClientSecret = clientSecret,
                    appRegistration.CloudType
                }.ToJson().AesEncrypt();
            }

            // No enabled registration gives the same null as a missing client id.
            return null;
        }

        /// <summary>
        ///     Gets the FlexApp DIAs script.
        /// </summary>
        private string GetFlexAppDias()
        {
            // Each DIA gets one settings line, nine per-package list lines and a combined line
            // that ties them together; the section summary lists the combined lines.
            var flexAppDiasScript = new System.Text.StringBuilder(this.WriteTitleBox("Flex App DIA"));
            System.Text.StringBuilder flexAppDiaReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy of the DIA entries.
            var flexAppDias = _configuration.FlexAppDias.ToList();
            flexAppDias.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (FlexAppDia flexAppDia in flexAppDias)
            {
                // Disabled DIAs and DIAs with a disabled filter are dropped first.
                if (flexAppDia.Disabled)
                    continue;

                if (flexAppDia.Filter != null && flexAppDia.Filter.Disabled)
                    continue;

                // The filter is registered before the package check below, so a DIA dropped for
                // having no enabled packages still adds its filter to the Filters section.
                string filterId = GetFilterId(flexAppDia.Filter);

                // Only packages whose FlexAppPackage is enabled are kept. Their order here fixes
                // each package's position in every list line below.
                var flexAppPackages = flexAppDia.FlexAppPackages.Where(x => !x.FlexAppPackage.Disabled).ToArray();
                // A DIA with no enabled packages writes nothing and uses no index.
                if (flexAppPackages.Length < 1)
                    continue;

                // Three settings values: filter id, playback and reverse play. These are the only
                // columns that flexappdia_field names.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_settings")
                        .WithIndex(index)
                        .WithValues(
                            filterId, flexAppDia.Playback, flexAppDia.ReversePlay
                        )
                        .WriteLine(out string flexAppDiasValue)
                );

                // Package UUIDs, one per kept package; position n in this list and in every list
                // after it belongs to the same package.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_package_ids")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => (object)x.FlexAppPackage.Uuid).ToArray()
                        )
                        .WriteLine(out string flexPackageIdsValue)
                );

                // Differencing path for each package, as configured.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_diff_paths")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.DifferencingPath).ToArray()
                        )
                        .WriteLine(out string diffPathValue)
                );

                // Booleans in the per-package lists are written as "1" for true and an empty
                // string for false; for example, JIT on for one package and off for the next gives
                // "1" and "".
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_use_jits")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.UseJit ? "1" : "").ToArray()
                        )
                        .WriteLine(out string useJitValue)
                );

                // Local cache mode for each package, in the same 1-or-empty form.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_use_cache_mode")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.CacheLocal ? "1" : "").ToArray()
                        )
                        .WriteLine(out string useCacheModeValue)
                );

                // Cache-all-local flag for each package.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_use_cache_all_mode")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.CacheAllLocal ? "1" : "").ToArray()
                        )
                        .WriteLine(out string useCacheAllModeValue)
                );

                // Predictive block caching flag for each package.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_use_predictive_mode")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.PredictiveBlockCaching ? "1" : "").ToArray()
                        )
                        .WriteLine(out string usePredictiveModeValue)
                );

                // Isolation flag for each package.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_isolation")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => x.Isolation ? "1" : "").ToArray()
                        )
                        .WriteLine(out string flexAppDiasIsolation)
                );

                // The full VHD location is the VHD path after the "fad" path override, a
                // separator, and the VHD name. The separator is "/" when the original, not the
                // overridden, path contains a colon, and a backslash otherwise. So \\server\share
                // with App.vhdx gives \\server\share\App.vhdx, while any path containing a colon,
                // including a drive-letter path, gets "/".
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_package_vhds")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => (object)(ApplyPathOverride("fad", x.FlexAppPackage.VhdPath) + (x.FlexAppPackage.VhdPath.Contains(":") ? "/" : "\\") + x.FlexAppPackage.VhdName)).ToArray()
                        )
                        .WriteLine(out string flexAppPackageVhdValue)
                );

                // Package type for each package.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_package_type")
                        .WithIndex(index)
                        .WithValues(
                            flexAppPackages.ConvertAll(x => (object)x.FlexAppPackage.PackageType).ToArray()
                        )
                        .WriteLine(out string flexAppPackageTypeValue)
                );

                // The combined line refers to the settings out string and the nine list out
                // strings in a fixed order: settings, ids, differencing paths, JIT, cache,
                // cache-all, predictive, isolation, VHDs, types.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia")
                        .WithIndex(index)
                        .WithValues(flexAppDiasValue,
                            flexPackageIdsValue,
                            diffPathValue,
                            useJitValue,
                            useCacheModeValue,
                            useCacheAllModeValue,
                            usePredictiveModeValue,
                            flexAppDiasIsolation,
                            flexAppPackageVhdValue,
                            flexAppPackageTypeValue
                            )
                        .DoNotQuoteValues()
                        .WriteLine(out var flexAppDiaValue)
                );

                // Joins the combined-line out strings for the section summary.
                flexAppDiaReference.Append(index == 0 ? flexAppDiaValue : ", {0}".F(flexAppDiaValue));
                index++;
            }

            // Skipped when no DIA produced rows.
            if (flexAppDiaReference.Length > 0)
            {
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia")
                        .WithValues(flexAppDiaReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // The field names cover only the three settings columns, not the per-package
                // lists.
                flexAppDiasScript.Append(
                    ScriptHelper.Get.WithSection("flexappdia_field")
                        .WithValues(
                            "filter_id", "flexapp_playback", "flexapp_reverse_play"
                        )
                        .WriteLine()
                );
            }

            // Blank separator.
            flexAppDiasScript.Append(ScriptHelper.Get.WriteLine());
            return flexAppDiasScript.ToString();
        }

        /// <summary>
        ///     Gets the folder redirections script.
        /// </summary>
        private string GetFolderRedirections()
        {
            // Folder redirection rows carry seventeen values, including sync and bandwidth
            // options.
            var folderRedirectionsScript = new System.Text.StringBuilder(this.WriteTitleBox("Folder Redirection"));
            System.Text.StringBuilder folderRedirectionReference = new System.Text.StringBuilder();
            int index = 0;
            // Copy sorted by Sequence.
            var folderRedirections = _configuration.FolderRedirections.ToList();
            folderRedirections.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (FolderRedirection folderRedirection in folderRedirections)
            {
                // Disabled redirections and redirections with a disabled filter are not written.
                if (folderRedirection.Disabled)
                    continue;

                if (folderRedirection.Filter != null && folderRedirection.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(folderRedirection.Filter);

                // RedirectToFolder passes through the "fr" path override, so a matching original
                // prefix is swapped for its replacement before writing; the other sixteen values
                // are written as configured.
                folderRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("redirection")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            folderRedirection.ShellFolder,
                            folderRedirection.ResetToDefault,
                            ApplyPathOverride("fr", folderRedirection.RedirectToFolder),
                            folderRedirection.FileTransferRule,
                            folderRedirection.HidePreviousPathAfterRedirect,
                            folderRedirection.Exclude,
                            folderRedirection.OnlyMigrateExistingFiles,
                            folderRedirection.RemoveExtraneousFiles,
                            folderRedirection.OnlySyncNewFiles,
                            folderRedirection.OnlySyncLocalShellFolders,
                            folderRedirection.LimitBandwidth,
                            folderRedirection.BandwidthLimit,
                            folderRedirection.BandwidthSize,
                            folderRedirection.CustomPath,
                            folderRedirection.SessionIsolation,
                            folderRedirection.Redirection
                        )
                        .WriteLine(out var folderRedirectionValue)
                );

                // Comma-joined summary of the row out strings.
                folderRedirectionReference.Append(index == 0 ? folderRedirectionValue : ", {0}".F(folderRedirectionValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (folderRedirectionReference.Length > 0)
            {
                folderRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("redirection")
                        .WithValues(folderRedirectionReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Seventeen names. For instance, the target column carries the overridden redirect
                // path, and redirection_type carries the Redirection value.
                folderRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("redirection_field")
                        .WithValues(
                            "filter_id", "shell_folder", "reset_flag", "target", "existing_files", "hide_existing", "sync_exclude", "only_migrate_primary", "sync_delete", "only_sync_new", "only_sync_local_shell_folders", "sync_bandwidth_limit", "sync_bandwidth_amount", "sync_bandwidth_unit", "custom_path", "session_isolation", "redirection_type"
                        )
                        .WriteLine());
            }

            // Blank separator.
            folderRedirectionsScript.Append(ScriptHelper.Get.WriteLine());
            return folderRedirectionsScript.ToString();
        }

        /// <summary>
        ///     Gets the global settings script.
        /// </summary>
        private string GetGlobalSettings()
        {
            // Writes a single global row at index 0, followed by the same row as a summary and the
            // global_field names. Unlike the module sections, it is written even when nothing is
            // enabled.
            var globalSettingsScript = new System.Text.StringBuilder(this.WriteTitleBox("Global Settings"));

            // Multiplier for the cache throttle target; a target of 2048 becomes 2097152.
            var multiplier = 1024;

            // Each filter slot is an empty string unless its Enable flag is on. Only then is the
            // filter looked up and registered, and enabled with no filter set gives "1".
            var requireFilterScriptValue = "";
            if (_configuration.EnableFilter)
                requireFilterScriptValue = GetFilterId(_configuration.Filter);

            // The log filter follows the same rule, gated by EnableLogFilter.
            var requireLogFilterScriptValue = "";
            if (_configuration.EnableLogFilter)
                requireLogFilterScriptValue = GetFilterId(_configuration.LogFilter);

            // The cache throttle filter follows the same rule, gated by EnableCacheThrottle.
            var requireCacheFilterScriptValue = "";
            if (_configuration.EnableCacheThrottle)
                requireCacheFilterScriptValue = GetFilterId(_configuration.FlexappCacheThrottleFilter);

            // Twenty-two values in global_field order. Fixed literals fill logoff_async,
            // disable_token_cache, portability_cleanup, mandatory_certificate and legacy_mode,
            // whatever the configuration holds.
            globalSettingsScript.Append(
                ScriptHelper.Get.WithSection("global")
                    .WithIndex(0)
                    .WithValues(
                        _configuration.RequireGroupMembership,
                        _configuration.GroupName,
                        _configuration.EnableFilter,
                        requireFilterScriptValue,
                        "0",
                        false,
                        "0",
                        "0",
                        _configuration.CompressionType,
                        _configuration.EnableLogFilter,
                        requireLogFilterScriptValue,
                        _configuration.LogLevel,
                        _configuration.LogPath,
                        false,
                        _configuration.PortabilityRetention,
                        _configuration.FlexAppDiaAndPortabilitySecondaryPaths,
                        _configuration.EnableCloaking,
                        _configuration.EnableCacheThrottle,
                        requireCacheFilterScriptValue,
                        _configuration.FlexappCacheThrottleTarget * multiplier, // ConsolePS stores in KB and Agent expects bytes.
                        _configuration.ApplicationPreservationMode,
                        _configuration.EnableFlexAppSystrayUtility
                    )
                    .WriteLine(out var globalSettingsScriptValue)
            );

            // This script value is not in a logical section order in the .script file, however, it is
            // required by the agent due to its geer.xml configuration file.
            globalSettingsScript.Append(ScriptHelper.Get.WithSection("global").DoNotQuoteValues().WithValues(globalSettingsScriptValue).WriteLine());

            // Column names for the twenty-two global values, paired by position.
            globalSettingsScript.Append(
                ScriptHelper.Get.WithSection("global_field")
                    .WithValues(
                        "enable_require_group",
                        "require_group_name",
                        "enable_require_filter",
                        "require_filter_id",
                        "logoff_async",
                        "disable_token_cache",
                        "portability_cleanup",
                        "mandatory_certificate",
                        "portability_compression",
                        "enable_require_log_filter",
                        "log_filter_id",
                        "log_level",
                        "log_path",
                        "legacy_mode",
                        "portability_retention",
                        "flexapp_dia_and_portability_secondary_paths",
                        "enable_cloaking",
                        "enable_cache_throttle",
                        "flexapp_dia_cache_throttle_filter_id",
                        "flexapp_dia_cache_throttle_target",
                        "application_preservation_mode",
                        "enable_flex_app_systray_utility"
                    )
                    .WriteLine()
            );

            // Blank separator after the global section.
            globalSettingsScript.Append(ScriptHelper.Get.WriteLine());
            return globalSettingsScript.ToString();
        }

        /// <summary>
        ///     Gets the program header script.
        /// </summary>
        private string GetHeader()
        {
            // Every header line is written as a comment; the first names the product and version
            // from EnvironmentUtility.
            var headerScript = new System.Text.StringBuilder(ScriptHelper.Get.AsComment().WithValues("{0} {1}".F(EnvironmentUtility.AssemblyProduct, EnvironmentUtility.ProductVersion)).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("").WriteLine());
            // The creation time comes from _runTime, so Run must set it first. The invariant
            // culture keeps the format independent of the console's locale.
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Script Creation Date: {0}".F(_runTime.ToString(CultureInfo.InvariantCulture))).WriteLine());
            // All console IP addresses are joined with ", " on one line.
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Console IP(s): {0}".F(string.Join(", ", EnvironmentUtility.IpAddresses))).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Console FQDN: {0}".F(EnvironmentUtility.Fqdn)).WriteLine());
            // The configuration name and comments are written as they are; a {name} placeholder in
            // them is replaced later by Run like any other text.
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("{0}".F(_configuration.Name)).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Comment: {0}".F(_configuration.Comments)).WriteLine());
            // The created and last-modified times also use the invariant culture.
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Created: {0}".F(_configuration.DateCreated.ToString(CultureInfo.InvariantCulture))).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("Last Modified: {0}".F(_configuration.DateLastModified.ToString(CultureInfo.InvariantCulture))).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues("{0}".F(EnvironmentUtility.AssemblyCopyright)).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues(("All Rights Reserved.")).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues(("")).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues(("Manual Modification of this File is Not Supported")).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues(("Use of this Software is Governed by the Terms and")).WriteLine());
            headerScript.Append(ScriptHelper.Get.AsComment().WithValues(("Conditions set forth in the ProfileUnity EULA.")).WriteLine());
            // An empty comment line closes the header.
            headerScript.Append(ScriptHelper.Get.AsComment().WriteLine());
            return headerScript.ToString();
        }

        /// <summary>
        ///     Gets the ini files script.
        /// </summary>
        private string GetIniFiles()
        {
            // INI rows carry filter id, action, file spec, section, value and data.
            var iniFilesScript = new System.Text.StringBuilder(this.WriteTitleBox("INI Files"));
            System.Text.StringBuilder iniFileReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy of the INI entries.
            var iniFiles = _configuration.IniFiles.ToList();
            iniFiles.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (IniFile iniFile in iniFiles)
            {
                // Disabled INI entries and entries with a disabled filter are skipped without
                // using an index.
                if (iniFile.Disabled)
                    continue;

                if (iniFile.Filter != null && iniFile.Filter.Disabled)
                    continue;

                // Registers the filter on first use.
                string filterId = GetFilterId(iniFile.Filter);

                // Six values, written as configured and paired with the ini_field names.
                iniFilesScript.Append(ScriptHelper.Get.WithSection("ini")
                    .WithIndex(index)
                    .WithValues(filterId, iniFile.Action, iniFile.Filespec, iniFile.Section, iniFile.Value, iniFile.Data)
                    .WriteLine(out var iniFileValue)
                );

                // Appends the row's out string to the summary.
                iniFileReference.Append(index == 0 ? iniFileValue : ", {0}".F(iniFileValue));
                index++;
            }

            // Summary and field lines only for a non-empty section.
            if (iniFileReference.Length > 0)
            {
                iniFilesScript.Append(
                    ScriptHelper.Get.WithSection("ini")
                    .WithValues(iniFileReference.ToString()).DoNotQuoteValues().WriteLine()
                );

                // Six names in row order.
                iniFilesScript.Append(
                    ScriptHelper.Get.WithSection("ini_field")
                        .WithValues("filter_id", "ini_action", "ini_filespec", "ini_section", "ini_value", "ini_data")
                        .WriteLine()
                );
            }

            // Blank separator.
            iniFilesScript.Append(ScriptHelper.Get.WriteLine());
            return iniFilesScript.ToString();
        }

        /// <summary>
        ///     Gets the internet explorers script.
        /// </summary>
        private string GetInternetExplorers()
        {
            // Internet Explorer rows carry start page, download directory and three boolean-style
            // options.
            var internetExplorersScript = new System.Text.StringBuilder(this.WriteTitleBox("Internet Explorer"));
            System.Text.StringBuilder internetExplorerReference = new System.Text.StringBuilder();
            int index = 0;
            // Copy sorted by Sequence.
            var internetExplorers = _configuration.InternetExplorers.ToList();
            internetExplorers.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (InternetExplorer internetExplorer in internetExplorers)
            {
                // Disabled entries are dropped.
                if (internetExplorer.Disabled)
                    continue;

                if (internetExplorer.Filter != null && internetExplorer.Filter.Disabled)
                    continue;

                // Filter id, or "1".
                string filterId = GetFilterId(internetExplorer.Filter);

                // Six values, ending with the option that removes the connection wizard, which
                // pairs with ie_remove_icw.
                internetExplorersScript.Append(
                    ScriptHelper.Get.WithSection("ie")
                        .WithIndex(index)
                        .WithValues(filterId, internetExplorer.StartPage, internetExplorer.DownloadDirectory, internetExplorer.PersonalizedFavMenu, internetExplorer.SortFavorites, internetExplorer.RemoveInternetConnectionWizard)
                        .WriteLine(out var internetExplorerValue)
                );

                // Comma-joined out strings.
                internetExplorerReference.Append(index == 0 ? internetExplorerValue : ", {0}".F(internetExplorerValue));
                index++;
            }

            // Skipped for an empty section.
            if (internetExplorerReference.Length > 0)
            {
                internetExplorersScript.Append(
                    ScriptHelper.Get.WithSection("ie")
                        .WithValues(internetExplorerReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine());

                // Six names matching the row.
                internetExplorersScript.Append(
                    ScriptHelper.Get.WithSection("ie_field")
                        .WithValues("filter_id", "ie_start_page", "ie_download_dir", "ie_personal_favs", "ie_sort_favorites", "ie_remove_icw")
                        .WriteLine()
                );
            }

            // Blank separator.
            internetExplorersScript.Append(ScriptHelper.Get.WriteLine());
            return internetExplorersScript.ToString();
        }

        /// <summary>
        ///     Gets the internet proxies script.
        /// </summary>
        private string GetInternetProxies()
        {
            // Proxy rows carry detection, configuration-script, server, port and bypass settings.
            var internetProxiesScript = new System.Text.StringBuilder(this.WriteTitleBox("Internet Proxy"));
            System.Text.StringBuilder proxyReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy.
            var internetProxies = _configuration.InternetProxies.ToList();
            internetProxies.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (InternetProxy internetProxy in internetProxies)
            {
                // Disabled proxies are not written.
                if (internetProxy.Disabled)
                    continue;

                if (internetProxy.Filter != null && internetProxy.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(internetProxy.Filter);

                // Nine values; the proxy port and the bypass list go in as configured.
                internetProxiesScript.Append(
                    ScriptHelper.Get.WithSection("proxy")
                        .WithIndex(index)
                        .WithValues(filterId, internetProxy.DetectSettings, internetProxy.UseScript, internetProxy.ScriptAddress, internetProxy.UseProxyServer, internetProxy.ProxyAddress, internetProxy.ProxyPort, internetProxy.BypassProxyForLocal, internetProxy.Exclude)
                        .WriteLine(out var proxyValue)
                );

                // Summary list grows by one entry.
                proxyReference.Append(index == 0 ? proxyValue : ", {0}".F(proxyValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (proxyReference.Length > 0)
            {
                internetProxiesScript.Append(
                    ScriptHelper.Get.WithSection("proxy")
                        .WithValues(proxyReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Nine names paired by position, for example ScriptAddress with
                // proxy_config_address.
                internetProxiesScript.Append(
                    ScriptHelper.Get.WithSection("proxy_field")
                        .WithValues("filter_id", "proxy_detect", "use_proxy_config", "proxy_config_address", "use_proxy", "proxy_server", "proxy_port", "proxy_bypass_local", "proxy_bypass_addresses")
                        .WriteLine()
                );
            }

            // Blank separator.
            internetProxiesScript.Append(ScriptHelper.Get.WriteLine());
            return internetProxiesScript.ToString();
        }

        /// <summary>
        ///     Gets the inventories script.
        /// </summary>
        private string GetInventories()
        {
            // Inventory rows carry action, upload path and server URL, plus a fixed fifth value.
            var inventoriesScript = new System.Text.StringBuilder(this.WriteTitleBox("Inventory"));
            System.Text.StringBuilder inventoryReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy.
            var inventories = _configuration.Inventories.ToList();
            inventories.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Inventory inventory in inventories)
            {
                // Disabled inventories are skipped.
                if (inventory.Disabled)
                    continue;

                if (inventory.Filter != null && inventory.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(inventory.Filter);

                // The fifth value is the fixed literal shown, written in the inventory_tkey column
                // for every row rather than taken from the entry.
                inventoriesScript.Append(
                    ScriptHelper.Get.WithSection("inventory")
                        .WithIndex(index)
                        .WithValues(filterId, inventory.Action, inventory.UploadPath, inventory.ServerUrl, "INVENTORY_TKEY_PLACEHOLDER")
                        .WriteLine(out var inventoryValue)
                );

                // Comma-joined out strings.
                inventoryReference.Append(index == 0 ? inventoryValue : ", {0}".F(inventoryValue));
                index++;
            }

            // Only written when at least one inventory row exists.
            if (inventoryReference.Length > 0)
            {
                inventoriesScript.Append(
                    ScriptHelper.Get.WithSection("inventory")
                        .WithValues(inventoryReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Five names, the last being inventory_tkey.
                inventoriesScript.Append(
                    ScriptHelper.Get.WithSection("inventory_field")
                        .WithValues("filter_id", "inventory_action", "inventory_upload_path", "inventory_server_url", "inventory_tkey")
                        .WriteLine()
                );
            }

            // Blank separator.
            inventoriesScript.Append(ScriptHelper.Get.WriteLine());
            return inventoriesScript.ToString();
        }

        /// <summary>
        ///     Gets the message boxes script.
        /// </summary>
        private string GetMessageBoxes()
        {
            // Message rows carry title, body, style, timeout and the same schedule columns as
            // application launchers.
            var messageBoxesScript = new System.Text.StringBuilder(this.WriteTitleBox("Message Boxes"));
            System.Text.StringBuilder messageBoxReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy of the message boxes.
            var messageBoxes = _configuration.MessageBoxes.ToList();
            messageBoxes.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (MessageBox messageBox in messageBoxes)
            {
                // Disabled messages are not written.
                if (messageBox.Disabled)
                    continue;

                if (messageBox.Filter != null && messageBox.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(messageBox.Filter);

                // Each "\n" in the message is replaced so that the quoted value is closed, joined
                // with @CRLF and reopened; Hi followed by a newline and Bye becomes Hi" + @CRLF +
                // "Bye between the outer quotes. A preceding "\r" is left in place. SpecificDate
                // uses the same month/day/year format as launchers.
                messageBoxesScript.Append(
                    ScriptHelper.Get.WithSection("message")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            messageBox.WindowTitle,
                            messageBox.Message.Replace("\n", "\" + @CRLF + \""),
                            messageBox.Style,
                            messageBox.Timeout,
                            messageBox.Schedule,
                            messageBox.DayOfWeek,
                            messageBox.DayOfMonth,
                            messageBox.SpecificDate?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "",
                            messageBox.Frequency,
                            messageBox.Uid,
                            messageBox.TrackingPath
                        )
                        .WriteLine(out var messageBoxValue)
                );

                // Comma-joined summary.
                messageBoxReference.Append(index == 0 ? messageBoxValue : ", {0}".F(messageBoxValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (messageBoxReference.Length > 0)
            {
                messageBoxesScript.Append(
                    ScriptHelper.Get.WithSection("message")
                        .WithValues(messageBoxReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Twelve names matching the twelve values.
                messageBoxesScript.Append(
                    ScriptHelper.Get.WithSection("message_field")
                        .WithValues("filter_id", "message_title", "message_body", "message_style", "message_timeout", "message_schedule", "message_weekly", "message_monthly", "message_date", "message_frequency", "message_uid", "message_tracking")
                        .WriteLine()
                );
            }

            // Blank separator.
            messageBoxesScript.Append(ScriptHelper.Get.WriteLine());
            return messageBoxesScript.ToString();
        }

        /// <summary>
        ///     Gets the office file locations script.
        /// </summary>
        private string GetOfficeFileLocations()
        {
            // Office file location rows carry filter id, Office version, folder and path.
            var officeFileLocationsScript = new System.Text.StringBuilder(this.WriteTitleBox("Office File Locations"));
            System.Text.StringBuilder officeFileLocationReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var officeFileLocations = _configuration.OfficeFileLocations.ToList();
            officeFileLocations.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (OfficeFileLocation officeFileLocation in officeFileLocations)
            {
                // Disabled entries are dropped.
                if (officeFileLocation.Disabled)
                    continue;

                if (officeFileLocation.Filter != null && officeFileLocation.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(officeFileLocation.Filter);

                // Four values written as configured; the path is not passed through
                // ApplyPathOverride.
                officeFileLocationsScript.Append(
                    ScriptHelper.Get.WithSection("officepath")
                        .WithIndex(index)
                        .WithValues(filterId, officeFileLocation.Version, officeFileLocation.Folder, officeFileLocation.Path)
                        .WriteLine(out var officeFileLocationValue)
                );

                // Appends to the summary.
                officeFileLocationReference.Append(index == 0 ? officeFileLocationValue : ", {0}".F(officeFileLocationValue));
                index++;
            }

            // Skipped for an empty section.
            if (officeFileLocationReference.Length > 0)
            {
                officeFileLocationsScript.Append(
                    ScriptHelper.Get.WithSection("officepath")
                        .WithValues(officeFileLocationReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Four names in the same order.
                officeFileLocationsScript.Append(
                    ScriptHelper.Get.WithSection("officepath_field")
                        .WithValues("filter_id", "office_version", "office_folder", "office_location")
                        .WriteLine());
            }

            // Blank separator.
            officeFileLocationsScript.Append(ScriptHelper.Get.WriteLine());
            return officeFileLocationsScript.ToString();
        }

        /// <summary>
        ///     Gets the office options script.
        /// </summary>
        private string GetOfficeOptions()
        {
            // Office option rows carry the user name, initials and nine interface and clipboard
            // settings.
            var officeOptionsScript = new System.Text.StringBuilder(this.WriteTitleBox("Office Options"));
            System.Text.StringBuilder officeOptionReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var officeOptions = _configuration.OfficeOptions.ToList();
            officeOptions.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (OfficeOption officeOption in officeOptions)
            {
                // Disabled options are not written.
                if (officeOption.Disabled)
                    continue;

                if (officeOption.Filter != null && officeOption.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(officeOption.Filter);

                // Eleven values paired with the eleven office_field names; the four clipboard
                // settings come last.
                officeOptionsScript.Append(
                    ScriptHelper.Get.WithSection("office")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            officeOption.UserName,
                            officeOption.Initials,
                            officeOption.PersonalizedMenus,
                            officeOption.StartupDialogs,
                            officeOption.CustomerFeedback,
                            officeOption.LanguageBar,
                            officeOption.ShowOfficeClipboard,
                            officeOption.CollectWithoutShowingOfficeClipboard,
                            officeOption.ShowOfficeClipboardIcon,
                            officeOption.ShowStatusWhenCopying
                        )
                        .WriteLine(
                            out var officeOptionValue
                        )
                );

                // Comma-joined out strings.
                officeOptionReference.Append(index == 0 ? officeOptionValue : ", {0}".F(officeOptionValue));
                index++;
            }

            // Summary only for a non-empty section.
            if (officeOptionReference.Length > 0)
            {
                officeOptionsScript.Append(
                    ScriptHelper.Get.WithSection("office")
                        .WithValues(officeOptionReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Names in row order, from office_username to office_clipboard_status.
                officeOptionsScript.Append(
                    ScriptHelper.Get.WithSection("office_field")
                        .WithValues(
                            "filter_id", "office_username", "office_initials", "office_personalized_menus", "office_startup_dialogs", "office_customer_feedback", "office_language_bar", "office_clipboard_autoshow", "office_clipboard_noshow", "office_clipboard_icon", "office_clipboard_status"
                        )
                        .WriteLine()
                );
            }
            // Blank separator.
            officeOptionsScript.Append(ScriptHelper.Get.WriteLine());
            return officeOptionsScript.ToString();
        }

        /// <summary>
        ///     Gets the outlooks script.
        /// </summary>
        private string GetOutlooks()
        {
            // Outlook rows carry deletion, sent-item, autosave, format and AutoArchive settings.
            var outlooksScript = new System.Text.StringBuilder(this.WriteTitleBox("Outlook"));
            System.Text.StringBuilder outlookReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var outlooks = _configuration.Outlooks.ToList();
            outlooks.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Outlook outlook in outlooks)
            {
                // Disabled entries are skipped.
                if (outlook.Disabled)
                    continue;

                if (outlook.Filter != null && outlook.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(outlook.Filter);

                // Eighteen values. The last three positions are filled with an empty string, the
                // autosave interval in minutes again, and another empty string, landing in
                // autoarchive_mount, autoarchive_period and autoarchive_granularity.
                outlooksScript.Append(
                    ScriptHelper.Get.WithSection("outlook")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            outlook.WarnBeforePermDelete,
                            outlook.EmptyDeleted,
                            outlook.RemoveExtraLinesInPlain,
                            outlook.SaveCopyToSentItems,
                            outlook.AutoSaveUnsent,
                            outlook.AutoSaveUnsentIntervalInMinutes,
                            outlook.MessageFormat,
                            outlook.UseWordAsEditor,
                            outlook.PromptForProfile,
                            outlook.AutoArchive,
                            outlook.AutoArchiveIntervalInDays,
                            outlook.PromptBeforeAutoArchive,
                            outlook.DeleteExpiredItems,
                            outlook.AutoArchiveFullPath,
                            "",
                            outlook.AutoSaveUnsentIntervalInMinutes,
                            ""
                        )
                        .WriteLine(out var outlookValue)
                );

                // Appends to the summary.
                outlookReference.Append(index == 0 ? outlookValue : ", {0}".F(outlookValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (outlookReference.Length > 0)
            {
                outlooksScript.Append(
                    ScriptHelper.Get.WithSection("outlook")
                        .WithValues(outlookReference.ToString())
                        .DoNotQuoteValues().WriteLine()
                );

                // Eighteen names paired by position with the values above.
                outlooksScript.Append(
                    ScriptHelper.Get.WithSection("outlook_field")
                        .WithValues(
                            "filter_id", "outlook_delete_warning", "outlook_empty_deleted", "outlook_remove_newline", "outlook_save_sent", "outlook_autosave_unsent", "outlook_autosave_minutes", "outlook_message_format", "outlook_use_word", "outlook_prompt_profile", "autoarchive_state", "autoarchive_days", "autoarchive_prompt", "autoarchive_delete_expired", "autoarchive_file", "autoarchive_mount", "autoarchive_period", "autoarchive_granularity"
                        )
                        .WriteLine()
                );
            }

            // Blank separator.
            outlooksScript.Append(ScriptHelper.Get.WriteLine());
            return outlooksScript.ToString();
        }

        /// <summary>
        ///     Gets the paths script.
        /// </summary>
        private string GetPaths()
        {
            // Path rows carry filter id, action and full path.
            var pathsScript = new System.Text.StringBuilder(this.WriteTitleBox("Path"));
            System.Text.StringBuilder pathReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy of the path entries.
            var paths = _configuration.Paths.ToList();
            paths.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Public.Entities.Modules.Path path in paths)
            {
                // Disabled paths are not written.
                if (path.Disabled)
                    continue;

                if (path.Filter != null && path.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(path.Filter);

                // Three values; FullPath is written as configured.
                pathsScript.Append(
                    ScriptHelper.Get.WithSection("path")
                        .WithIndex(index)
                        .WithValues(filterId, path.Action, path.FullPath)
                        .WriteLine(out var pathValue)
                );

                // Comma-joined out strings.
                pathReference.Append(index == 0 ? pathValue : ", {0}".F(pathValue));
                index++;
            }

            // Skipped for an empty section.
            if (pathReference.Length > 0)
            {
                pathsScript.Append(
                    ScriptHelper.Get.WithSection("path")
                        .WithValues(pathReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Three names in row order.
                pathsScript.Append(
                    ScriptHelper.Get.WithSection("path_field")
                        .WithValues("filter_id", "path_action", "path")
                        .WriteLine()
                );
            }

            // Blank separator.
            pathsScript.Append(ScriptHelper.Get.WriteLine());
            return pathsScript.ToString();
        }

        /// <summary>
        ///     Gets the portability rulesets.
        /// </summary>
        private string GetPortabilityRulesets()
        {
            // Writes each collected ruleset as four per-rule list lines and a combined line, then
            // a summary of the combined lines and a ruleset_id list. Only rulesets that
            // GetPortabilitySettings collected during the module pass appear.
            var portabilityRulesetsScript = new System.Text.StringBuilder(this.WriteTitleBox("Portability Rulesets"));

            var portabilityRulesetsIndex = 0;
            // Ids and combined out strings are collected in the same loop, so position n in
            // ruleset_id belongs to position n in the ruleset summary.
            var portabilityRulesetIds = new List<object>();
            var portabilityRulesetsValues = new List<object>();
            foreach (var portabilityRule in _portabilityRulesets.Values)
            {
                // Four parallel lists per ruleset. Registry rules are added before filesystem
                // rules, and every rule adds exactly one entry to each list.
                var ruleTypes = new List<object>();
                var ruleOperations = new List<object>();
                var ruleScopes = new List<object>();
                var rulePaths = new List<object>();

                foreach (var portabilityRegistryRule in portabilityRule.RegistryRules)
                {
                    // Rule type 0 marks a registry rule.
                    ruleTypes.Add(0);
                    ruleOperations.Add(portabilityRegistryRule.Operation);
                    ruleScopes.Add(portabilityRegistryRule.Scope);
                    // Local-hive paths get an HKLM\ prefix, and other hives keep the path as
                    // stored; Software\Vendor under the local hive is written as
                    // HKLM\Software\Vendor. Registry rules put their Scope in the scope-folder
                    // column.
                    rulePaths.Add(portabilityRegistryRule.Hive == PortabilityRegistryHiveType.Local ? "HKLM\\{0}".F(portabilityRegistryRule.Path) : portabilityRegistryRule.Path);
                }

                foreach (var portabilityFilesystemRule in portabilityRule.FilesystemRules)
                {
                    // Rule type 1 marks a filesystem rule.
                    ruleTypes.Add(1);

                    // Inconsistent enum mapping on the agent side requires custom export.
                    var operation = portabilityFilesystemRule.Operation;
                    // Include and Exclude are swapped only for filesystem rules; any other
                    // operation passes through unchanged, and registry rule operations are never
                    // swapped.
                    if (portabilityFilesystemRule.Operation == RuleOperationType.Exclude)
                        operation = RuleOperationType.Include;
                    else if (portabilityFilesystemRule.Operation == RuleOperationType.Include)
                        operation = RuleOperationType.Exclude;

                    ruleOperations.Add(operation);
                    // For filesystem rules, the Folder value takes the scope column.
                    ruleScopes.Add(portabilityFilesystemRule.Folder);
                    rulePaths.Add(portabilityFilesystemRule.Path);
                }

                // Each list line is indexed by the ruleset's position, and its out string feeds
                // the combined line.
                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset_rule_type")
                                .WithIndex(portabilityRulesetsIndex)
                                .WithValues(ruleTypes.ToArray())
                                .WriteLine(out string ruleTypesValue)
                );

                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset_operation")
                                .WithIndex(portabilityRulesetsIndex)
                                .WithValues(ruleOperations.ToArray())
                                .WriteLine(out string ruleOperationsValue)
                );

                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset_scope_folder")
                                .WithIndex(portabilityRulesetsIndex)
                                .WithValues(ruleScopes.ToArray())
                                .WriteLine(out string ruleScopesValue)
                );

                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset_path")
                                .WithIndex(portabilityRulesetsIndex)
                                .WithValues(rulePaths.ToArray())
                                .WriteLine(out string rulePathsValue)
                );

                // The combined line refers to the four list lines in the order type, operation,
                // scope, path, with quoting off.
                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset")
                                .WithIndex(portabilityRulesetsIndex)
                                .WithValues(
                                    ruleTypesValue,
                                    ruleOperationsValue,
                                    ruleScopesValue,
                                    rulePathsValue
                                )
                                .DoNotQuoteValues()
                                .WriteLine(out string portabilityRulesetsValue)
                );

                portabilityRulesetIds.Add(portabilityRule.Id);

                portabilityRulesetsValues.Add(portabilityRulesetsValue);
                portabilityRulesetsIndex++;
            }

            // Summary lines appear only when at least one ruleset was collected; otherwise the
            // section keeps only its title and blank line.
            if (_portabilityRulesets.Count > 0)
            {
                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset")
                                .WithValues(portabilityRulesetsValues.ToArray())
                                .DoNotQuoteValues()
                                .WriteLine()
                );

                // Ruleset ids are written quoted, in the order the rulesets were written above.
                portabilityRulesetsScript.Append(
                    ScriptHelper.Get.WithSection("ruleset_id")
                                .WithValues(portabilityRulesetIds.ToArray())
                                .WriteLine()
                );
            }

            // Blank separator.
            portabilityRulesetsScript.Append(ScriptHelper.Get.WriteLine());
            return portabilityRulesetsScript.ToString();
        }

        /// <summary>
        ///     Gets the portability settings.
        /// </summary>
        private string GetPortabilitySettings()
        {
            // Besides writing rows, this pulls each referenced ruleset into _portabilityRulesets,
            // which GetPortabilityRulesets reads after all modules are built.
            var portabilityScript = new System.Text.StringBuilder(this.WriteTitleBox("Portability Settings"));
            System.Text.StringBuilder portabilityReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy of the portability settings.
            var portabilitySettings = _configuration.PortabilitySettings.ToList();
            portabilitySettings.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (PortabilitySetting portabilitySetting in portabilitySettings)
            {
                // Disabled settings are not written.
                if (portabilitySetting.Disabled)
                    continue;

                if (portabilitySetting.Filter != null && portabilitySetting.Filter.Disabled)
                    continue;

                // A setting whose ruleset is disabled is dropped entirely: no row is written and
                // its filter is not registered.
                if (portabilitySetting.PortabilityRuleset != null && portabilitySetting.PortabilityRuleset.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(portabilitySetting.Filter);

                // Settings without a ruleset write an empty ruleset id.
                string portabilityRulesetIdValue = "";
                if (portabilitySetting.PortabilityRuleset != null)
                {
                    // Each ruleset is registered once per Id; later settings that share it only
                    // reuse the id.
                    if (!_portabilityRulesets.ContainsKey(portabilitySetting.PortabilityRuleset.Id))
                    {
                        _portabilityRulesets.Add(portabilitySetting.PortabilityRuleset.Id, portabilitySetting.PortabilityRuleset);
                        _legacyPortabilityRulesetIds.Add(portabilitySetting.PortabilityRuleset.Id);
                    }
                    portabilityRulesetIdValue = portabilitySetting.PortabilityRuleset.Id;
                }

                // Seventeen values in portability_field order. When the Action flags include both
                // Delayed and Restore, the action is written as 0; any other combination is
                // written as the integer value of the flags. SavePath passes through the "ps" path
                // override.
                portabilityScript.Append(
                    ScriptHelper.Get.WithSection("portability")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            portabilitySetting.Action.HasFlag(PortabilityActionFlag.Delayed) && portabilitySetting.Action.HasFlag(PortabilityActionFlag.Restore) ? 0 : Convert.ToInt32(portabilitySetting.Action),
                            portabilitySetting.ProcessActionPostLogin,
                            portabilitySetting.SaveOnce,
                            portabilitySetting.RestoreOnce,
                            portabilityRulesetIdValue,
                            portabilitySetting.ApplyRegistryRules,
                            portabilitySetting.IsolateSubkeys,
                            portabilitySetting.UseVss,
                            portabilitySetting.ApplyFilesystemRules,
                            portabilitySetting.IsolateSubdirectories,
                            portabilitySetting.ApplyFilesystemRulesToLocalOnly,
                            ApplyPathOverride("ps", portabilitySetting.SavePath),
                            portabilitySetting.RestoreOnceTrackingPath,
                            portabilitySetting.Uid,
                            portabilitySetting.ForceSave, // Note due to Agent import issue, these values will have the order flipped when editing the configuration.
                            portabilitySetting.ForceRestore
                        )
                    .WriteLine(out var portabilityValue)
                );

                // Comma-joined out strings.
                portabilityReference.Append(index == 0 ? portabilityValue : ", {0}".F(portabilityValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (portabilityReference.Length > 0)
            {
                portabilityScript.Append(
                    ScriptHelper.Get.WithSection("portability")
                        .WithValues(portabilityReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine());

                // Seventeen names paired by position with the values above.
                portabilityScript.Append(
                    ScriptHelper.Get.WithSection("portability_field")
                            .WithValues(
                                "filter_id",
                                "portability_action",
                                "process_action_post_login",
                                "portability_save_once",
                                "portability_restore_once",
                                "portability_id",
                                "portability_apply_reg_rules",
                                "portability_isolate_subkeys",
                                "portability_use_vss",
                                "portability_apply_fs_rules",
                                "portability_isolate_subdirectories",
                                "portability_apply_fs_rules_local_only",
                                "portability_save_path",
                                "portability_restore_once_tracking_path",
                                "portability_uid",
                                "portability_force_save",
                                "portability_force_restore"
                            )
                            .WriteLine()
                );
            }

            // Blank separator.
            portabilityScript.Append(ScriptHelper.Get.WriteLine());
            return portabilityScript.ToString();
        }

        /// <summary>
        ///     Gets the printer installs script.
        /// </summary>
        private string GetPrinterInstalls()
        {
            // IP printer rows carry printer name, port name, driver and driver INF path.
            var printerInstallsScript = new System.Text.StringBuilder(this.WriteTitleBox("IP Printers"));
            System.Text.StringBuilder printerInstallReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var printerInstalls = _configuration.PrinterInstalls.ToList();
            printerInstalls.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (PrinterInstall printerInstall in printerInstalls)
            {
                // Disabled printer installs are skipped.
                if (printerInstall.Disabled)
                    continue;

                if (printerInstall.Filter != null && printerInstall.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(printerInstall.Filter);

                // Five values written as configured.
                printerInstallsScript.Append(
                    ScriptHelper.Get.WithSection("printer_installs")
                        .WithIndex(index)
                        .WithValues(filterId, printerInstall.PrinterName, printerInstall.PortName, printerInstall.PrinterDriver, printerInstall.PrinterDriverInfPath)
                        .WriteLine(out var printerInstallValue)
                );

                // Appends to the summary.
                printerInstallReference.Append(index == 0 ? printerInstallValue : ", {0}".F(printerInstallValue));
                index++;
            }

            // Skipped for an empty section.
            if (printerInstallReference.Length > 0)
            {
                printerInstallsScript.Append(
                    ScriptHelper.Get.WithSection("printer_installs")
                        .WithValues(printerInstallReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Five names in row order.
                printerInstallsScript.Append(
                    ScriptHelper.Get.WithSection("printer_installs_field")
                        .WithValues("filter_id", "printer_name", "port_name", "printer_driver", "printer_driver_inf_path")
                        .WriteLine()
                );
            }
            // Blank separator.
            printerInstallsScript.Append(ScriptHelper.Get.WriteLine());
            return printerInstallsScript.ToString();
        }

        /// <summary>
        ///     Gets the printers script.
        /// </summary>
        private string GetPrinters()
        {
            // Shared printer rows carry action, UNC path, port capture and default-printer
            // options.
            var printersScript = new System.Text.StringBuilder(this.WriteTitleBox("Shared Printers"));
            System.Text.StringBuilder printerReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var printers = _configuration.Printers.ToList();
            printers.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Printer printer in printers)
            {
                // Disabled printers are not written.
                if (printer.Disabled)
                    continue;

                if (printer.Filter != null && printer.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(printer.Filter);

                // Nine values. SharedPrinter pairs with printer_unc, and AutoAdd pairs with
                // point_and_print.
                printersScript.Append(
                    ScriptHelper.Get.WithSection("printers")
                        .WithIndex(index)
                        .WithValues(filterId, printer.Action, printer.ProcessActionPostLogin, printer.SharedPrinter, printer.Port,
                            printer.AutoAdd, printer.SetAsDefault, printer.DoNotDefaultIfLocalIsDefault,
                            printer.DoNotCapturePortIfLocalIsOnPort)
                        .WriteLine(out var printerValue)
                );

                // Comma-joined out strings.
                printerReference.Append(index == 0 ? printerValue : ", {0}".F(printerValue));
                index++;
            }

            // Summary only for a non-empty section.
            if (printerReference.Length > 0)
            {
                printersScript.Append(
                    ScriptHelper.Get.WithSection("printers")
                        .WithValues(printerReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Nine names matching the nine values.
                printersScript.Append(
                    ScriptHelper.Get.WithSection("printers_field")
                        .WithValues("filter_id", "printer_action", "process_action_post_login", "printer_unc", "capture_port", "point_and_print", "printer_default", "printer_default_override", "printer_capture_override")
                        .WriteLine()
                );
            }

            // Blank separator.
            printersScript.Append(ScriptHelper.Get.WriteLine());
            return printersScript.ToString();
        }

        /// <summary>
        ///     Gets the privilege elevations script.
        /// </summary>
        private string GetPrivilegeElevations()
        {
            // Elevation rows carry filter id, action, match and value.
            var privilegeElevationsScript = new System.Text.StringBuilder(this.WriteTitleBox("Elevation"));
            System.Text.StringBuilder elevationReference = new System.Text.StringBuilder();
            int index = 0;
            // Sorted copy of the elevation rules.
            var privilegeElevations = _configuration.PrivilegeElevations.ToList();
            privilegeElevations.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (PrivilegeElevation privilegeElevation in privilegeElevations)
            {
                // Disabled elevation rules are dropped.
                if (privilegeElevation.Disabled)
                    continue;

                if (privilegeElevation.Filter != null && privilegeElevation.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(privilegeElevation.Filter);

                // Four values written as configured.
                privilegeElevationsScript.Append(
                    ScriptHelper.Get.WithSection("elevation")
                        .WithIndex(index)
                        .WithValues(filterId, privilegeElevation.Action, privilegeElevation.Match, privilegeElevation.Value)
                        .WriteLine(out var elevationValue)
                );

                // Appends to the summary.
                elevationReference.Append(index == 0 ? elevationValue : ", {0}".F(elevationValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (elevationReference.Length > 0)
            {
                privilegeElevationsScript.Append(
                    ScriptHelper.Get.WithSection("elevation")
                        .WithValues(elevationReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine());


                // Four names in row order.
                privilegeElevationsScript.Append(
                    ScriptHelper.Get.WithSection("elevation_field")
                        .WithValues("filter_id", "elevation_action", "elevation_match", "elevation_value")
                        .WriteLine()
                );
            }

            // Blank separator.
            privilegeElevationsScript.Append(ScriptHelper.Get.WriteLine());
            return privilegeElevationsScript.ToString();
        }

        /// <summary>
        ///     Gets the profile cleanups script.
        /// </summary>
        private string GetProfileCleanups()
        {
            // Profile cleanup rows carry only the schedule and the weekly and monthly day
            // settings.
            var profileCleanupsScript = new System.Text.StringBuilder(this.WriteTitleBox("Profile Cleanup"));
            System.Text.StringBuilder cleanupReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var profileCleanups = _configuration.ProfileCleanups.ToList();
            profileCleanups.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (ProfileCleanup profileCleanup in profileCleanups)
            {
                // Disabled cleanups are skipped.
                if (profileCleanup.Disabled)
                    continue;

                if (profileCleanup.Filter != null && profileCleanup.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(profileCleanup.Filter);

                // Four values paired with the profile_cleanup_field names.
                profileCleanupsScript.Append(
                    ScriptHelper.Get.WithSection("profile_cleanup")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            profileCleanup.Schedule,
                            profileCleanup.DayOfWeek,
                            profileCleanup.DayOfMonth
                        )
                        .WriteLine(out var profileCleanupValue)
                );

                // Comma-joined out strings.
                cleanupReference.Append(index == 0 ? profileCleanupValue : ", {0}".F(profileCleanupValue));
                index++;
            }

            // Skipped for an empty section.
            if (cleanupReference.Length > 0)
            {
                profileCleanupsScript.Append(
                    ScriptHelper.Get.WithSection("profile_cleanup")
                        .WithValues(cleanupReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Four names in row order.
                profileCleanupsScript.Append(
                    ScriptHelper.Get.WithSection("profile_cleanup_field")
                        .WithValues("filter_id", "profile_cleanup_schedule", "profile_cleanup_weekly", "profile_cleanup_monthly")
                        .WriteLine()
                );
            }

            // Blank separator.
            profileCleanupsScript.Append(ScriptHelper.Get.WriteLine());
            return profileCleanupsScript.ToString();
        }

        /// <summary>
        ///     Gets the RDP clients script.
        /// </summary>
        private string GetRdpClients()
        {
            // RDP rows describe a connection file: host, credentials, display, redirected
            // resources, program and gateway settings.
            var rdpClientsScript = new System.Text.StringBuilder(this.WriteTitleBox("RDP Client"));
            System.Text.StringBuilder rdpReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var rdpClients = _configuration.RdpClients.ToList();
            rdpClients.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (RdpClient rdpClient in rdpClients)
            {
                // Disabled RDP entries are not written.
                if (rdpClient.Disabled)
                    continue;

                if (rdpClient.Filter != null && rdpClient.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(rdpClient.Filter);

                // Thirty values. The Resources flags are expanded into seven separate HasFlag
                // booleans, placed between Keyboard and StartPrograms; OpenPorts pairs with
                // rdp_connect_serial, and Logon pairs with rdp_gateway_credentials.
                rdpClientsScript.Append(
                    ScriptHelper.Get.WithSection("rdp")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            rdpClient.Action,
                            rdpClient.Overwrite,
                            rdpClient.Name,
                            rdpClient.Location,
                            rdpClient.Computer,
                            rdpClient.UserName,
                            rdpClient.Domain,
                            rdpClient.DesktopSize,
                            rdpClient.ColorDepth,
                            rdpClient.DisplayConnectionBar,
                            rdpClient.Sound,
                            rdpClient.Keyboard,
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenDrives),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenPrinters),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenPorts),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenSmartCards),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenClipboard),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenPlugAndPlay),
                            rdpClient.Resources.HasFlag(RdpResourceFlag.OpenPointOfService),
                            rdpClient.StartPrograms,
                            rdpClient.ProgramFullPath,
                            rdpClient.ProgramStartIn,
                            rdpClient.Bandwidth,
                            rdpClient.ReconnectOnDisconnect,
                            rdpClient.Authentication,
                            rdpClient.Gateway,
                            rdpClient.GatewayName,
                            rdpClient.Logon,
                            rdpClient.BypassTsGatewayForLocal
                        )
                        .WriteLine(out var rdpValue)
                );

                // Appends to the summary.
                rdpReference.Append(index == 0 ? rdpValue : ", {0}".F(rdpValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (rdpReference.Length > 0)
            {
                rdpClientsScript.Append(
                    ScriptHelper.Get.WithSection("rdp")
                        .WithValues(rdpReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Thirty names paired by position; Name is labelled rdp_filename and Computer
                // rdp_host.
                rdpClientsScript.Append(
                    ScriptHelper.Get.WithSection("rdp_field")
                        .WithValues("filter_id", "rdp_action", "rdp_overwrite", "rdp_filename", "rdp_location", "rdp_host",
                            "rdp_username", "rdp_domain", "rdp_desktop_size", "rdp_colors", "rdp_connection_bar",
                            "rdp_sound", "rdp_keyboard", "rdp_connect_drive", "rdp_connect_printer",
                            "rdp_connect_serial", "rdp_connect_smartcard", "rdp_connect_clipboard", "rdp_connect_pnp",
                            "rdp_connect_pos", "rdp_alt_shell", "rdp_program", "rdp_start_folder", "rdp_experience",
                            "rdp_reconnect", "rdp_auth_option", "rdp_gateway_setting", "rdp_gateway_host",
                            "rdp_gateway_credentials", "rdp_gateway_bypass"
                        )
                        .WriteLine()
                );
            }

            // Blank separator.
            rdpClientsScript.Append(ScriptHelper.Get.WriteLine());
            return rdpClientsScript.ToString();
        }

        /// <summary>
        ///     Gets the registries script.
        /// </summary>
        private string GetRegistries()
        {
            // Registry rows carry action, hive, key, data type, value name, data and a
            // description.
            var registriesScript = new System.Text.StringBuilder(this.WriteTitleBox("Registry"));
            System.Text.StringBuilder registryReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy of the registry entries.
            var registries = _configuration.Registries.ToList();
            registries.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Public.Entities.Modules.Registry registry in registries)
            {
                // Disabled entries are skipped.
                if (registry.Disabled)
                    continue;

                if (registry.Filter != null && registry.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(registry.Filter);

                // Nine values. When Value is empty by IsEmpty and the action is Create, "@" is
                // written in the value column. Data has each "\n" turned into a break around
                // @CRLF, so two-line data is written as line1" + @CRLF + "line2.
                registriesScript.Append(
                    ScriptHelper.Get.WithSection("registry")
                        .WithIndex(index)
                        .WithValues(filterId, registry.Action, registry.ProcessActionPostLogin, registry.Hive, registry.Key, registry.DataType, registry.Value.IsEmpty() && registry.Action == RegistryActionType.Create ? "@" : registry.Value, registry.Data.Replace("\n", "\" + @CRLF + \""), registry.Description)
                        .WriteLine(out var registryValue)
                );

                // Comma-joined out strings.
                registryReference.Append(index == 0 ? registryValue : ", {0}".F(registryValue));
                index++;
            }

            // Skipped for an empty section.
            if (registryReference.Length > 0)
            {
                registriesScript.Append(
                    ScriptHelper.Get.WithSection("registry")
                        .WithValues(registryReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Nine names; Description pairs with registry_notes.
                registriesScript.Append(
                    ScriptHelper.Get.WithSection("registry_field")
                        .WithValues("filter_id", "registry_action", "process_action_post_login", "registry_hive", "registry_key", "registry_type", "registry_value", "registry_data", "registry_notes")
                        .WriteLine()
                );
            }

            // Blank separator.
            registriesScript.Append(ScriptHelper.Get.WriteLine());
            return registriesScript.ToString();
        }

        /// <summary>
        ///     Gets the registry redirections script.
        /// </summary>
        private string GetRegistryRedirections()
        {
            // Registry redirection rows carry source and target hive and key.
            var registryRedirectionsScript = new System.Text.StringBuilder(this.WriteTitleBox("Registry Redirection"));
            System.Text.StringBuilder registryRedirectionReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var registryRedirections = _configuration.RegistryRedirections.ToList();
            registryRedirections.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Public.Entities.Modules.RegistryRedirection registryRedirection in registryRedirections)
            {
                // Disabled redirections are not written.
                if (registryRedirection.Disabled)
                    continue;

                if (registryRedirection.Filter != null && registryRedirection.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(registryRedirection.Filter);

                // Five values in source-then-target order.
                registryRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("registry_redirection")
                        .WithIndex(index)
                        .WithValues(filterId, registryRedirection.SourceHive, registryRedirection.SourceKey, registryRedirection.TargetHive, registryRedirection.TargetKey)
                        .WriteLine(out var registryRedirectionValue)
                );

                // Appends to the summary.
                registryRedirectionReference.Append(index == 0 ? registryRedirectionValue : ", {0}".F(registryRedirectionValue));
                index++;
            }

            // Summary only for a non-empty section.
            if (registryRedirectionReference.Length > 0)
            {
                registryRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("registry_redirection")
                        .WithValues(registryRedirectionReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Five names in row order.
                registryRedirectionsScript.Append(
                    ScriptHelper.Get.WithSection("registry_redirection_field")
                        .WithValues("filter_id", "source_hive", "source_key", "target_hive", "target_key")
                        .WriteLine()
                );
            }

            // Blank separator.
            registryRedirectionsScript.Append(ScriptHelper.Get.WriteLine());
            return registryRedirectionsScript.ToString();
        }

        /// <summary>
        /// Gets the administrative templates.
        /// </summary>
        private string GetAdministrativeTemplates()
        {
            /*
                Convert the administrative templates to new-style registry objects before completing this script.
             */

            var admxScript = new System.Text.StringBuilder(this.WriteTitleBox("Administrative Templates"));
            // admxReference joins the out strings of the written rows.
            System.Text.StringBuilder admxReference = new System.Text.StringBuilder();
            int index = 0;

            // Disabled templates are removed before conversion, and the result is a new list, so
            // sorting it leaves the configuration untouched.
            var administrativeTemplates = _configuration.AdministrativeTemplates.ToList().Where(x => !x.Disabled).ToList();

            // The sorted list is what ToRegistryEntries receives; rows are then written in the
            // order it returns entries.
            administrativeTemplates.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            // A template may turn into any number of registry entries, and the Disabled and filter
            // checks below apply to each converted entry.
            foreach (AdministrativeTemplateRegistry administrativeTemplate in _administrativeTemplateManager.ToRegistryEntries(administrativeTemplates))
            {
                if (administrativeTemplate.Disabled)
                    continue;

                if (administrativeTemplate.Filter != null && administrativeTemplate.Filter.Disabled)
                    continue;

                // Registers the converted entry's filter, or yields "1".
                string filterId = GetFilterId(administrativeTemplate.Filter);

                // Ten values: the registry columns plus ClientExtension. Data has each CRLF pair
                // replaced by the @CRLF join, and null Data becomes an empty string.
                admxScript.Append(
                    ScriptHelper.Get.WithSection("admx")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            administrativeTemplate.Action,
                            administrativeTemplate.ProcessActionPostLogin,
                            administrativeTemplate.Hive,
                            administrativeTemplate.Key,
                            administrativeTemplate.DataType,
                            administrativeTemplate.Value,
                            administrativeTemplate.Data?.Replace("\r\n", "\" + @CRLF + \"") ?? "",
                            administrativeTemplate.Description,
                            administrativeTemplate.ClientExtension
                        )
                        .WriteLine(out var admxValue)
                );

                // Comma-joined out strings.
                admxReference.Append(index == 0 ? admxValue : ", {0}".F(admxValue));
                index++;
            }

            // Summary and field lines only when at least one entry was written.
            if (admxReference.Length > 0)
            {
                admxScript.Append(
                        ScriptHelper.Get.WithSection("admx")
                            .WithValues(admxReference.ToString())
                            .DoNotQuoteValues()
                            .WriteLine()
                );

                // The field names reuse the registry column names and add
                // registry_client_extension at the end.
                admxScript.Append(
                    ScriptHelper.Get.WithSection("admx_field")
                        .WithValues("filter_id", "registry_action", "process_action_post_login", "registry_hive", "registry_key", "registry_type", "registry_value", "registry_data", "registry_notes", "registry_client_extension")
                        .WriteLine()
                );
            }

            // Blank separator.
            admxScript.Append(ScriptHelper.Get.WriteLine());
            return admxScript.ToString();
        }

        /// <summary>
        ///     Gets the shortcuts script.
        /// </summary>
        private string GetShortcuts()
        {
            // Shortcut rows carry type, action, target, arguments, icon, pin location and window
            // style.
            var shortcutsScript = new System.Text.StringBuilder(this.WriteTitleBox("Shortcuts"));
            System.Text.StringBuilder shortcutReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var shortcuts = _configuration.Shortcuts.ToList();
            shortcuts.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (Shortcut shortcut in shortcuts)
            {
                // Disabled shortcuts are skipped.
                if (shortcut.Disabled)
                    continue;

                if (shortcut.Filter != null && shortcut.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(shortcut.Filter);

                // Fourteen values; IconIndex, PinnedLocation and WindowStyle come last.
                shortcutsScript.Append(
                    ScriptHelper.Get.WithSection("shortcuts")
                        .WithIndex(index)
                        .WithValues(filterId, shortcut.Type, shortcut.Action, shortcut.ProcessActionPostLogin,
                            shortcut.Overwrite, shortcut.Name, shortcut.Location, shortcut.Target, shortcut.Arguments,
                            shortcut.StartIn, shortcut.Icon, shortcut.IconIndex, shortcut.PinnedLocation, shortcut.WindowStyle)
                        .WriteLine(out var shortcutValue)
                );

                // Appends to the summary.
                shortcutReference.Append(index == 0 ? shortcutValue : ", {0}".F(shortcutValue));
                index++;
            }

            // Skipped for an empty section.
            if (shortcutReference.Length > 0)
            {
                shortcutsScript.Append(
                    ScriptHelper.Get.WithSection("shortcuts")
                        .WithValues(shortcutReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Fourteen names paired by position, for example StartIn with
                // shortcut_start_folder.
                shortcutsScript.Append(
                    ScriptHelper.Get.WithSection("shortcuts_field")
                        .WithValues("filter_id", "shortcut_type", "shortcut_action", "process_action_post_login", "shortcut_overwrite", "shortcut_name", "shortcut_location", "shortcut_target", "shortcut_target_arguments", "shortcut_start_folder", "shortcut_icon_file", "shortcut_icon_index", "pinned_location", "window_style")
                        .WriteLine()
                );
            }

            // Blank separator.
            shortcutsScript.Append(ScriptHelper.Get.WriteLine());
            return shortcutsScript.ToString();
        }

        /// <summary>
        ///     Gets the thin apps script.
        /// </summary>
        private string GetThinApps()
        {
            // ThinApp rows carry registration location, package, registration options and
            // bandwidth limits.
            var thinappsScript = new System.Text.StringBuilder(this.WriteTitleBox("ThinApp"));
            System.Text.StringBuilder thinappReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var thinApps = _configuration.ThinApps.ToList();
            thinApps.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (ThinApp thinApp in thinApps)
            {
                // Disabled ThinApp entries are not written.
                if (thinApp.Disabled)
                    continue;

                if (thinApp.Filter != null && thinApp.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(thinApp.Filter);

                // Thirteen values. DoNotRegister pairs with no_arp, CreateShortcutsAndRegistryKeys
                // with re_register, and RemoveWhenOutOfScope with auto_remove.
                thinappsScript.Append(
                    ScriptHelper.Get.WithSection("thinapp")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            thinApp.Action,
                            thinApp.ThinRegLocation,
                            thinApp.Package,
                            thinApp.KeepUnauthorized,
                            thinApp.DoNotRegister,
                            thinApp.CreateShortcutsAndRegistryKeys,
                            thinApp.RemoveWhenOutOfScope,
                            thinApp.LimitBandwidth,
                            thinApp.BandwidthLimit,
                            thinApp.BandwidthSize,
                            thinApp.DelayRefresh,
                            thinApp.RegisterAsync
                        )
                        .WriteLine(out var thinappValue)
                );

                // Comma-joined out strings.
                thinappReference.Append(index == 0 ? thinappValue : ", {0}".F(thinappValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (thinappReference.Length > 0)
            {
                thinappsScript.Append(
                    ScriptHelper.Get.WithSection("thinapp")
                        .WithValues(thinappReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Thirteen names in row order.
                thinappsScript.Append(
                    ScriptHelper.Get.WithSection("thinapp_field")
                        .WithValues("filter_id", "thinapp_action", "thinreg_location", "thinapp_package", "keep_unauth", "no_arp", "re_register", "auto_remove", "thinapp_bandwidth_limit", "thinapp_bandwidth_amount", "thinapp_bandwidth_unit", "no_desktop_refresh", "thinapp_async")
                        .WriteLine()
                );
            }

            // Blank separator.
            thinappsScript.Append(ScriptHelper.Get.WriteLine());
            return thinappsScript.ToString();
        }

        /// <summary>
        ///     Gets the time syncs script.
        /// </summary>
        private string GetTimeSyncs()
        {
            // Time sync rows carry only a filter id and a server.
            var timeSyncsScript = new System.Text.StringBuilder(this.WriteTitleBox("Time Sync"));
            System.Text.StringBuilder timeReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var timeSyncs = _configuration.TimeSyncs.ToList();
            timeSyncs.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (TimeSync timeSync in timeSyncs)
            {
                // Disabled entries are skipped.
                if (timeSync.Disabled)
                    continue;

                if (timeSync.Filter != null && timeSync.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(timeSync.Filter);

                // Two values: filter id and server name.
                timeSyncsScript.Append(
                    ScriptHelper.Get.WithSection("time")
                        .WithIndex(index)
                        .WithValues(filterId, timeSync.Server)
                        .WriteLine(out var timeSyncValue)
                );

                // Appends to the summary.
                timeReference.Append(index == 0 ? timeSyncValue : ", {0}".F(timeSyncValue));
                index++;
            }

            // Skipped for an empty section.
            if (timeReference.Length > 0)
            {
                timeSyncsScript.Append(
                    ScriptHelper.Get.WithSection("time")
                        .WithValues(timeReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                    );

                // Two names matching the two values.
                timeSyncsScript.Append(
                    ScriptHelper.Get.WithSection("time_field")
                        .WithValues("filter_id", "time_server")
                        .WriteLine()
                );
            }

            // Blank separator.
            timeSyncsScript.Append(ScriptHelper.Get.WriteLine());
            return timeSyncsScript.ToString();
        }

        /// <summary>
        ///     Gets the trigger points script.
        /// </summary>
        private string GetTriggerPoints()
        {
            // Trigger point rows carry the event type, module, process name, interval, delay and
            // INI path.
            var triggerPointsScript = new System.Text.StringBuilder(this.WriteTitleBox("Trigger Point"));
            System.Text.StringBuilder triggerPointReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var triggerPoints = _configuration.TriggerPoints.ToList();
            triggerPoints.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (TriggerPoint triggerPoint in triggerPoints)
            {
                // Disabled trigger points are not written.
                if (triggerPoint.Disabled)
                    continue;

                if (triggerPoint.Filter != null && triggerPoint.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(triggerPoint.Filter);

                // Seven values; Type pairs with the event column.
                triggerPointsScript.Append(
                    ScriptHelper.Get.WithSection("triggerpoint")
                        .WithIndex(index)
                        .WithValues(filterId, triggerPoint.Type, triggerPoint.Module, triggerPoint.ProcessName, triggerPoint.IntervalInMinutes, triggerPoint.DelayInSeconds, triggerPoint.IniPath)
                        .WriteLine(out var triggerPointValue)
                );

                // Comma-joined out strings.
                triggerPointReference.Append(index == 0 ? triggerPointValue : ", {0}".F(triggerPointValue));
                index++;
            }

            // Summary only for a non-empty section.
            if (triggerPointReference.Length > 0)
            {
                triggerPointsScript.Append(
                    ScriptHelper.Get.WithSection("triggerpoint")
                        .WithValues(triggerPointReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine());


                // Seven names in row order.
                triggerPointsScript.Append(
                    ScriptHelper.Get.WithSection("triggerpoint_field")
                        .WithValues("filter_id", "event", "module", "process_name", "interval_in_minutes", "delay_in_seconds", "ini_path")
                        .WriteLine()
                );
            }

            // Blank separator.
            triggerPointsScript.Append(ScriptHelper.Get.WriteLine());
            return triggerPointsScript.ToString();
        }

        /// <summary>
        ///     Gets the user defined alias script.
        /// </summary>
        private string GetUserDefinedAliases()
        {
            // Alias rows carry type, name, name format, simple and advanced fields and substring
            // bounds.
            var userDefinedAliasesScript = new System.Text.StringBuilder(this.WriteTitleBox("User Defined Alias"));
            System.Text.StringBuilder aliasReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var userDefinedAliases = _configuration.UserDefinedAliases.ToList();
            userDefinedAliases.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (UserDefinedAlias userDefinedAlias in userDefinedAliases)
            {
                // Disabled aliases are dropped.
                if (userDefinedAlias.Disabled)
                    continue;

                if (userDefinedAlias.Filter != null && userDefinedAlias.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(userDefinedAlias.Filter);

                // Nine values; the substring flag and its begin and end positions come last.
                userDefinedAliasesScript.Append(
                    ScriptHelper.Get.WithSection("alias")
                        .WithIndex(index)
                        .WithValues(filterId, userDefinedAlias.AliasType, userDefinedAlias.AliasName, userDefinedAlias.NameFormat, userDefinedAlias.SimpleAliasField, userDefinedAlias.AdvancedAliasField, userDefinedAlias.SpecifySubstring, userDefinedAlias.SubstringBegin, userDefinedAlias.SubstringEnd)
                        .WriteLine(out var userDefinedAliasValue)
                );

                // Appends to the summary.
                aliasReference.Append(index == 0 ? userDefinedAliasValue : ", {0}".F(userDefinedAliasValue));
                index++;
            }

            // Skipped for an empty section.
            if (aliasReference.Length > 0)
            {
                userDefinedAliasesScript.Append(
                    ScriptHelper.Get.WithSection("alias")
                        .WithValues(aliasReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Nine names; NameFormat pairs with fullname_format.
                userDefinedAliasesScript.Append(
                    ScriptHelper.Get.WithSection("alias_field")
                        .WithValues("filter_id", "alias_type", "alias_name", "fullname_format", "alias_simple", "alias_advanced", "alias_substr", "alias_substr_start", "alias_substr_end")
                        .WriteLine()
                );
            }

            // Blank separator.
            userDefinedAliasesScript.Append(ScriptHelper.Get.WriteLine());
            return userDefinedAliasesScript.ToString();
        }

        /// <summary>
        ///     Gets the user defined scripts script.
        /// </summary>
        private string GetUserDefinedScripts()
        {
            // User-defined script rows carry when the script runs, its type and the file.
            var userDefinedScriptsScript = new System.Text.StringBuilder(this.WriteTitleBox("User Defined scripts"));
            System.Text.StringBuilder udsReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var userDefinedScripts = _configuration.UserDefinedScripts.ToList();
            userDefinedScripts.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (UserDefinedScript userDefinedScript in userDefinedScripts)
            {
                // Disabled scripts are not written.
                if (userDefinedScript.Disabled)
                    continue;

                if (userDefinedScript.Filter != null && userDefinedScript.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(userDefinedScript.Filter);

                // Four values written as configured.
                userDefinedScriptsScript.Append(
                    ScriptHelper.Get.WithSection("uds")
                        .WithIndex(index)
                        .WithValues(filterId, userDefinedScript.During, userDefinedScript.Type, userDefinedScript.File)
                        .WriteLine(out var udsValue)
                );

                // Comma-joined out strings.
                udsReference.Append(index == 0 ? udsValue : ", {0}".F(udsValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (udsReference.Length > 0)
            {
                userDefinedScriptsScript.Append(
                    ScriptHelper.Get.WithSection("uds")
                        .WithValues(udsReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine());

                // Four names in row order.
                userDefinedScriptsScript.Append(
                    ScriptHelper.Get.WithSection("uds_field")
                        .WithValues("filter_id", "uds_during", "uds_type", "uds_file")
                        .WriteLine()
                );
            }

            // Blank separator.
            userDefinedScriptsScript.Append(ScriptHelper.Get.WriteLine());
            return userDefinedScriptsScript.ToString();
        }

        /// <summary>
        ///     Gets the virtual disks script.
        /// </summary>
        private string GetVirtualDisks()
        {
            // Virtual disk rows carry mount location, drive letter, mount path, storage, size,
            // compression, type, multisession and label.
            var virtualDisksScript = new System.Text.StringBuilder(this.WriteTitleBox("Virtual Disk"));
            System.Text.StringBuilder virtualDiskReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var virtualDisks = _configuration.VirtualDisks.ToList();
            virtualDisks.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (VirtualDisk virtualDisk in virtualDisks)
            {
                // Disabled disks are skipped.
                if (virtualDisk.Disabled)
                    continue;

                if (virtualDisk.Filter != null && virtualDisk.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(virtualDisk.Filter);

                // Eleven values. DriveLetter is converted with ToString, and SizeInGb pairs with
                // virtual_disk_max_size.
                virtualDisksScript.Append(
                    ScriptHelper.Get.WithSection("virtual_disk")
                        .WithIndex(index)
                        .WithValues(filterId, virtualDisk.MountLocation, virtualDisk.DriveLetter.ToString(), virtualDisk.MountPath, virtualDisk.StorageType, virtualDisk.Path, virtualDisk.SizeInGb, virtualDisk.EnableCompression, virtualDisk.Type, virtualDisk.Multisession, virtualDisk.Label)
                        .WriteLine(out var virtualDiskValue)
                );

                // Appends to the summary.
                virtualDiskReference.Append(index == 0 ? virtualDiskValue : ", {0}".F(virtualDiskValue));
                index++;
            }

            // Skipped for an empty section.
            if (virtualDiskReference.Length > 0)
            {
                virtualDisksScript.Append(
                    ScriptHelper.Get.WithSection("virtual_disk")
                        .WithValues(virtualDiskReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Eleven names in row order.
                virtualDisksScript.Append(
                    ScriptHelper.Get.WithSection("virtual_disk_field")
                        .WithValues("filter_id", "virtual_disk_mount_location", "virtual_disk_drive_letter", "virtual_disk_mount_path", "virtual_disk_storage_type", "virtual_disk_path", "virtual_disk_max_size", "virtual_disk_compression", "virtual_disk_type", "virtual_disk_multisession", "virtual_disk_label")
                        .WriteLine()
                );
            }
            // Blank separator.
            virtualDisksScript.Append(ScriptHelper.Get.WriteLine());
            return virtualDisksScript.ToString();
        }

        /// <summary>
        ///     Gets the windows options script.
        /// </summary>
        private string GetWindowsOptions()
        {
            var windowsOptionsScript = new System.Text.StringBuilder(this.WriteTitleBox("Windows Options"));
            System.Text.StringBuilder windowsReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var windowsOptions = _configuration.WindowsOptions.ToList();
            windowsOptions.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (WindowsOption windowsOption in windowsOptions)
            {
                // Disabled option sets are not written.
                if (windowsOption.Disabled)
                    continue;

                if (windowsOption.Filter != null && windowsOption.Filter.Disabled)
                    continue;

                // Registers the filter.
                string filterId = GetFilterId(windowsOption.Filter);

                // Twenty-two values paired with windows_field. RenameMyNetwork is labelled
                // rename_network_places, and DesktopCleanupWizard is labelled desktop_cleanup.
                windowsOptionsScript.Append(
                    ScriptHelper.Get.WithSection("windows")
                        .WithIndex(index)
                        .WithValues(
                            filterId,
                            windowsOption.RenameMyComputer,
                            windowsOption.RenameMyNetwork,
                            windowsOption.Wallpaper,
                            windowsOption.WallpaperStyle,
                            windowsOption.CommandPromptHere,
                            windowsOption.TabAutoComplete,
                            windowsOption.DesktopCleanupWizard,
                            windowsOption.RemoveShortcutToPrefix,
                            windowsOption.PersonalizedMenus,
                            windowsOption.SortStartMenu,
                            windowsOption.Volume,
                            windowsOption.CapsLock,
                            windowsOption.NumLock,
                            windowsOption.ScrollLock,
                            windowsOption.UserInstalledFonts,
                            windowsOption.SystemInstalledFonts,
                            windowsOption.UserFileAssociations,
                            windowsOption.MappedDriveRefresh,
                            windowsOption.DesktopRefresh,
                            windowsOption.RestartSpooler,
                            windowsOption.PrinterRefresh
                        )
                        .WriteLine(out var windowsOptionValue)
                );

                // Comma-joined out strings.
                windowsReference.Append(index == 0 ? windowsOptionValue : ", {0}".F(windowsOptionValue));
                index++;
            }

            // Summary only for a non-empty section.
            if (windowsReference.Length > 0)
            {
                windowsOptionsScript.Append(
                    ScriptHelper.Get.WithSection("windows")
                        .WithValues(windowsReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Twenty-two names in row order.
                windowsOptionsScript.Append(
                    ScriptHelper.Get.WithSection("windows_field")
                        .WithValues(
                            "filter_id", "rename_my_computer", "rename_network_places", "windows_wallpaper", "windows_wallpaper_style", "command_prompt_here", "tab_auto_complete", "desktop_cleanup", "remove_shortcut_prefix", "windows_personal_menus", "windows_sort_menu", "volume", "caps_lock", "num_lock", "scroll_lock", "user_installed_fonts", "system_installed_fonts", "user_file_associations", "mapped_drive_refresh", "desktop_refresh", "restart_spooler", "printer_refresh"
                        )
                        .WriteLine()
                );
            }

            // Blank separator.
            windowsOptionsScript.Append(ScriptHelper.Get.WriteLine());
            return windowsOptionsScript.ToString();
        }

        /// <summary>
        ///     Gets the file associations script.
        /// </summary>
        private string GetFileAssociations()
        {
            // File association rows carry extension, executable and command-line options.
            var fileAssociationsScript = new System.Text.StringBuilder(this.WriteTitleBox("File Associations"));
            System.Text.StringBuilder fileAssocReference = new System.Text.StringBuilder();
            int index = 0;

            // Sorted copy.
            var fileAssociations = _configuration.FileAssociations.ToList();
            fileAssociations.Sort((a, b) => a.Sequence.CompareTo(b.Sequence));
            foreach (FileAssociation fileAssociation in fileAssociations)
            {
                // Disabled associations are skipped.
                if (fileAssociation.Disabled)
                    continue;

                if (fileAssociation.Filter != null && fileAssociation.Filter.Disabled)
                    continue;

                // Filter id for the row.
                string filterId = GetFilterId(fileAssociation.Filter);

                // Four values written as configured.
                fileAssociationsScript.Append(
                    ScriptHelper.Get.WithSection("file_assoc")
                        .WithIndex(index)
                        .WithValues(filterId, fileAssociation.Extension, fileAssociation.Executable, fileAssociation.CommandLineOptions)
                        .WriteLine(out var fileAssocValue)
                );

                // Appends to the summary.
                fileAssocReference.Append(index == 0 ? fileAssocValue : ", {0}".F(fileAssocValue));
                index++;
            }

            // Summary and field lines only when rows exist.
            if (fileAssocReference.Length > 0)
            {
                fileAssociationsScript.Append(
                    ScriptHelper.Get.WithSection("file_assoc")
                        .WithValues(fileAssocReference.ToString())
                        .DoNotQuoteValues()
                        .WriteLine()
                );

                // Four names in row order.
                fileAssociationsScript.Append(
                    ScriptHelper.Get.WithSection("file_assoc_field")
                        .WithValues("filter_id", "extension", "executable", "command_line_options")
                        .WriteLine()
                );
            }

            // Blank separator; this is the last module section built.
            fileAssociationsScript.Append(ScriptHelper.Get.WriteLine());
            return fileAssociationsScript.ToString();
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Applies a path override to the path.
        /// </summary>
        /// <param name="identifier">The string identifier of the type of module for which this is being applied.</param>
        /// <param name="source">The string source path that may need to be overridden.</param>
        /// <returns>The overridden path, if applicable.</returns>
        private string ApplyPathOverride(string identifier, string source)
        {
            // The module type is parsed from the short identifier; the callers pass "fad", "fr"
            // and "ps".
            PathOverrideModuleType modType;

            try
            {
                // Enum.Parse matches names case-sensitively here. An identifier that is not a
                // PathOverrideModuleType name throws, and the catch returns the source untouched.
                modType = (PathOverrideModuleType)Enum.Parse(typeof(PathOverrideModuleType), identifier);
            }
            catch
            {
                return source;
            }

            // Only overrides for this module type are considered, in the order the settings list
            // holds them.
            var paths = _pathOverrides.OverrideSettings.Where(pathOverridesOverridePathSetting => pathOverridesOverridePathSetting.ModuleType == modType).ToList();
            foreach (var pathOverride in paths)
            {
                // Replaces OriginalPath with ReplacementPath in the source, ignoring case.
                // Example: with original \\old\share, replacement \\new\share and source
                // \\OLD\share\apps, the result is \\new\share\apps.
                var newPath = ProfileUnity.Public.Extensions.StringExtensions.Replace(source, pathOverride.OriginalPath, pathOverride.ReplacementPath, StringComparison.InvariantCultureIgnoreCase, false);
                // The first override that changes the string wins; later overrides are not applied
                // on top of it.
                if (!newPath.Equals(source))
                    return newPath;
            }
            // With no override for this module type, or none that changed the text, the source is
            // returned as given.
            return source;
        }

        /// <summary>
        /// Gets the filter identifier.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>The filter identifier, or "1" when no filter is set.</returns>
        private string GetFilterId(Filter filter)
        {
            // Non-null filters are registered under their Id the first time they are seen, in both
            // _filters and _legacyFilterIds. A repeated Id is ignored, so the first Filter object
            // with that Id stays.
            if (filter != null)
            {
                if (!_filters.ContainsKey(filter.Id))
                {
                    _filters.Add(filter.Id, filter);
                    _legacyFilterIds.Add(filter.Id);
                }
                return filter.Id;
            }
            return "1";
        }

        /// <summary>
        /// Writes the title box.
        /// </summary>
        /// <param name="title">
        /// The title.
        /// </param>
        /// <returns>A string containing the title box.</returns>
        private string WriteTitleBox(string title)
        {
            // Top border. The middle line pads the title so the closing bar sits in the same
            // column for every title.
            var titleBox = new System.Text.StringBuilder(ScriptHelper.Get.AsComment().WithValues("+------------------------------------------------------------------------+").WriteLine());
            // The padding is 71 minus the title length, so title plus padding always spans 71
            // characters; "Path" gets 67 spaces. A title longer than 71 characters would make the
            // count negative, which the string constructor rejects with
            // ArgumentOutOfRangeException.
            titleBox.Append(ScriptHelper.Get.AsComment().WithValues("| {0}{1}|".F(title, new string(' ', 71 - title.Length))).WriteLine());
            // The bottom border repeats the top one.
            titleBox.Append(ScriptHelper.Get.AsComment().WithValues("+------------------------------------------------------------------------+").WriteLine());

            return titleBox.ToString();
        }

        #endregion
    }
}
