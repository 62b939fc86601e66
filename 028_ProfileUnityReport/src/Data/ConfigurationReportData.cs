/*
 * Builds the data behind a configuration summary report. The constructor stores its inputs and
 * then calls Run, which turns each module collection of the given configuration into a
 * ReportSection. Each section's Objects list holds one label-to-text dictionary per module item.
 * While they run, the section methods record every filter they meet in the shared _filters
 * dictionary, and the portability-settings method also records rulesets, so later sections can
 * list every filter and ruleset referenced anywhere. Run then builds the system, license,
 * configuration, host-variable, path-override and profile-disk sections, appends all sections to
 * Data in display order and drops any that came back null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using GARRETEC.Public.Extensions;
using Path = ProfileUnity.Public.Entities.Modules.Path;

namespace ProfileUnity.Report.Data
{
    /// <summary>
    /// Report data for a single Configuration. All of the work happens inside the constructor, so
    /// an instance is complete as soon as it is constructed, and its sections sit in the inherited
    /// Data collection. No public method has to be called afterwards to fill it.
    /// </summary>
    internal class ConfigurationReportData : ReportData
    {
        #region Member Variables

        /// <summary>
        /// The configuration being reported on. It is kept after Run finishes so that SubjectName
        /// can still return its name.
        /// </summary>
        private readonly Configuration _configuration;
        /// <summary>
        /// Filters met so far, keyed by filter Id and filled as a side effect of the section
        /// methods. The first object seen for an Id is kept and later ones with the same Id are
        /// ignored. Its values feed GetFilters, so every method that adds to it must run before
        /// that call.
        /// </summary>
        private readonly IDictionary<string, Filter> _filters;
        /// <summary>
        /// Rulesets referenced by portability settings, keyed by ruleset Id. Only
        /// GetPortabilitySettings adds to it, and for a duplicate Id the first object is kept. Its
        /// values are handed to GetPortabilityRulesets once all module sections are built.
        /// </summary>
        private readonly IDictionary<string, PortabilityRuleset> _portabilityRulesets;
        /// <summary>
        /// Source of the host variables. Every key/value pair in its Variables ends up as a field
        /// of the single row in the Global Variable Prou Settings section.
        /// </summary>
        private readonly IGlobalVariableProuSettings _globalVariableProuSettings;
        /// <summary>
        /// Supplies the path override entries. Each entry in OverrideSettings becomes its own row
        /// in the Path Override Settings section, with the type and the original and replacement
        /// paths.
        /// </summary>
        private readonly IPathOverrideProuSettings _pathOverrideProuSettings;
        /// <summary>
        /// Passed unchanged to the inherited GetLicenseDetails when Run builds the license section.
        /// Nothing else in this class reads it.
        /// </summary>
        private readonly IList<ILicenseInfo> _licenseInfo;
        /// <summary>
        /// Optional dependency. When it is null, GetProfileDiskAssignments returns null without
        /// touching the database, and the profile disk section is removed from Data at the end of
        /// Run.
        /// </summary>
        private readonly IProuDatabaseManager _prouDatabaseManager;

        #endregion

        #region Constructors

        /// <summary>
        /// Stores the inputs and builds the whole report at once. Callers get a finished object,
        /// because Run executes before the constructor returns and there is no separate build step.
        /// </summary>
        public ConfigurationReportData(Configuration configuration, IGlobalVariableProuSettings globalVariableProuSettings, IPathOverrideProuSettings pathOverrideProuSettings, IList<ILicenseInfo> licenseInfo, bool confidential, IProuDatabaseManager prouDatabaseManager)
        {
            _configuration = configuration;
            _globalVariableProuSettings = globalVariableProuSettings;
            _pathOverrideProuSettings = pathOverrideProuSettings;
            _licenseInfo = licenseInfo;
            Confidential = confidential;
            _prouDatabaseManager = prouDatabaseManager;

            // Both lookup dictionaries must exist before Run, because every section method reads
            // or writes them. If these two lines moved below the Run call, the first section
            // method would dereference a null dictionary.
            _filters = new Dictionary<string, Filter>();
            _portabilityRulesets = new Dictionary<string, PortabilityRuleset>();

            // Run has to come last, because it reads every field assigned above, including the two
            // dictionaries and the optional database manager.
            Run(configuration);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Fixed report title. The subject shown with it comes from the configuration's Name
        /// through SubjectName.
        /// </summary>
        public override string ReportName => "Configuration Summary";
        public override string SubjectName => _configuration.Name;

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the Configuration Details section with one row per configuration passed in; Run
        /// passes a one-element array. Unlike the module sections, it resolves its three filter
        /// columns by looking up the stored filter ids in _filters rather than by reading the
        /// filter objects directly.
        /// </summary>
        protected ReportSection GetConfigurationDetails(IEnumerable<Configuration> configurations)
        {
            var rs = new ReportSection
            {
                Header = "Configuration Details"
            };

            foreach (Configuration c in configurations)
            {
                // The execution, logging and cache-throttle filters are registered before the row
                // is built. This puts them in the Filters section, and it lets the id lookups in
                // the dictionary below find a filter that no module uses.
                if (c.Filter != null && !_filters.ContainsKey(c.Filter.Id))
                {
                    _filters.Add(c.Filter.Id, c.Filter);
                }

                if (c.LogFilter != null && !_filters.ContainsKey(c.LogFilter.Id))
                {
                    _filters.Add(c.LogFilter.Id, c.LogFilter);
                }

                if (c.FlexappCacheThrottleFilter != null && !_filters.ContainsKey(c.FlexappCacheThrottleFilter.Id))
                {
                    _filters.Add(c.FlexappCacheThrottleFilter.Id, c.FlexappCacheThrottleFilter);
                }

                // Each filter column holds an empty string when its id is empty and otherwise the
                // Name of the filter found in _filters. The group column shows GroupName only when
                // RequireGroupMembership is true; with it false and GroupName "Admins", the column
                // reads "(none)". Booleans print as True or False, retention uses the invariant
                // culture, and a null throttle target leaves that field null.
                var objDict = new Dictionary<string, string>
                {
                    ["Name"] = c.Name,
                    ["Comments"] = c.Comments,
                    ["Notes"] = c.Notes,
                    ["Compression Type"] = c.CompressionType.GetName(),
                    ["Required Group Membership for Execution"] = c.RequireGroupMembership ? c.GroupName : "(none)",
                    ["Enable Filter"] = c.EnableFilter.ToString(),
                    ["Require Filter for Execution"] = c.FilterId.IsEmpty() ? "" : _filters[c.FilterId].Name,
                    ["Change Client Log Settings"] = c.EnableLogFilter.ToString(),
                    ["Client Logging Filter"] = c.LogFilterId.IsEmpty() ? "" : _filters[c.LogFilterId].Name,
                    ["Client Logging Level"] = c.LogLevel.GetName(),
                    ["Client Logging Path"] = c.LogPath,
                    ["Portability Archive Retention"] = c.PortabilityRetention.ToString(CultureInfo.InvariantCulture),
                    ["FlexApp & Portability Secondary Paths"] = c.FlexAppDiaAndPortabilitySecondaryPaths,
                    ["Enable Cloaking for on-boot FlexApps"] = c.EnableCloaking.ToString(),
                    ["Application Preservation Mode"] = c.ApplicationPreservationMode.ToString(),
                    ["Enable FlexApp Caching Bandwidth Throttling"] = c.EnableCacheThrottle.ToString(),
                    ["Bandwidth Throttling Filter"] = c.FlexappCacheThrottleFilterId.IsEmpty() ?  "" : _filters[c.FlexappCacheThrottleFilterId].Name,
                    ["Bandwidth Throttling Target"] = c.FlexappCacheThrottleTarget?.ToString(CultureInfo.InvariantCulture),
                    ["Deployment Path Override"] = c.OverrideDeploymentPath,
                    ["Cloud Credentials Override"] = c.OverrideCloudCreds,
                    ["Created"] = c.DateCreated.ToPreferredLabel(),
                    ["Last Modified"] = c.DateLastModified.ToPreferredLabel()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per administrative template. Each template's filter is recorded in _filters on
        /// the way. The Filter column holds Res.NoFilterDescription when there is no filter,
        /// otherwise the filter name with " (Disabled)" appended for a disabled one; a disabled
        /// filter named Sales reads "Sales (Disabled)". The same filter format recurs in every
        /// module section below.
        /// </summary>
        private ReportSection GetAdministrativeTemplates(IEnumerable<AdministrativeTemplate> administrativeTemplates)
        {
            var rs = new ReportSection
            {
                Header = "Administrative Templates"
            };

            foreach (AdministrativeTemplate at in administrativeTemplates)
            {
                // Registering here is what makes a filter used only by templates appear in the
                // Filters section. The ContainsKey check keeps the first object for an Id and also
                // avoids the ArgumentException that Dictionary.Add throws on a duplicate key.
                if (at.Filter != null && !_filters.ContainsKey(at.Filter.Id))
                {
                    _filters.Add(at.Filter.Id, at.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = at.Filter == null ? Res.NoFilterDescription : $"{at.Filter.Name}{(at.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = at.Description,
                    ["Admx File"] = at.AdmxFile,
                    ["Adml File"] = at.AdmlFile,
                    ["GPO"] = at.GpoDisplayName,
                    ["Disabled"] = at.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per application launcher. Besides the command, arguments and run options, it
        /// lists the schedule fields (timing, schedule, day of week, day of month, specific date,
        /// frequency) and the UID and tracking path as separate fields.
        /// </summary>
        private ReportSection GetApplicationLaunchers(IEnumerable<ApplicationLauncher> applicationLaunchers)
        {
            var rs = new ReportSection
            {
                Header = "Application Launcher"
            };

            foreach (ApplicationLauncher al in applicationLaunchers)
            {
                // A launcher's filter is recorded even when the launcher itself is disabled, so
                // filters on disabled items still appear in the Filters section.
                if (al.Filter != null && !_filters.ContainsKey(al.Filter.Id))
                {
                    _filters.Add(al.Filter.Id, al.Filter);
                }

                // A launcher without a specific date gets an empty string instead of a formatted
                // date. Enum-valued fields such as Timing, Schedule and Frequency go through
                // GetName, while booleans such as Deelevate and RunAsync use ToString.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = al.Filter == null ? Res.NoFilterDescription : $"{al.Filter.Name}{(al.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = al.Description,
                    ["Filespec"] = al.Filespec,
                    ["Arguments"] = al.Arguments,
                    ["Timing"] = al.Timing.GetName(),
                    ["Hide Progress"] = al.HideProgress.ToString(),
                    ["Run Async"] = al.RunAsync.ToString(),
                    ["Deelevate"] = al.Deelevate.ToString(),
                    ["Schedule"] = al.Schedule.GetName(),
                    ["Day of the Week"] = al.DayOfWeek.GetName(),
                    ["Day of the Month"] = al.DayOfMonth.GetName(),
                    ["Specific Date"] = al.SpecificDate.HasValue ? al.SpecificDate.Value.ToPreferredLabel() : "",
                    ["Frequency"] = al.Frequency.GetName(),
                    ["UID"] = al.Uid,
                    ["Tracking Path"] = al.TrackingPath,
                    ["Disabled"] = al.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per application restriction, giving its action, the kind of match and the value
        /// matched, whether the application is hidden, and its Programs and Features name.
        /// </summary>
        private ReportSection GetApplicationRestrictions(IEnumerable<ApplicationRestriction> applicationRestrictions)
        {
            var rs = new ReportSection
            {
                Header = "App Restrictions"
            };

            foreach (ApplicationRestriction ar in applicationRestrictions)
            {
                if (ar.Filter != null && !_filters.ContainsKey(ar.Filter.Id))
                {
                    _filters.Add(ar.Filter.Id, ar.Filter);
                }

                // The Hide label is fed from HideApplication. Action and Match are enums shown
                // through GetName, and Value is the text the match compares against, shown as
                // stored.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ar.Filter == null ? Res.NoFilterDescription : $"{ar.Filter.Name}{(ar.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ar.Description,
                    ["Action"] = ar.Action.GetName(),
                    ["Hide"] = ar.HideApplication.ToString(),
                    ["Match"] = ar.Match.GetName(),
                    ["Value"] = ar.Value,
                    ["Disabled"] = ar.Disabled.ToString(),
                    ["Programs and Features Name"] = ar.ProgramsAndFeaturesName
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per AppStream app, listing its display name, launch target, arguments, working
        /// folder and icon settings.
        /// </summary>
        private ReportSection GetAppstreamApps(IEnumerable<AppstreamApp> appstreamApps)
        {
            var rs = new ReportSection
            {
                Header = "AppStream App"
            };

            foreach (AppstreamApp aa in appstreamApps)
            {
                if (aa.Filter != null && !_filters.ContainsKey(aa.Filter.Id))
                {
                    _filters.Add(aa.Filter.Id, aa.Filter);
                }

                // The numeric icon index is formatted with the invariant culture, so the digits
                // print the same whatever the culture of the machine producing the report.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = aa.Filter == null ? Res.NoFilterDescription : $"{aa.Filter.Name}{(aa.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = aa.Description,
                    ["Name"] = aa.Name,
                    ["Target"] = aa.Target,
                    ["Arguments"] = aa.Arguments,
                    ["Start In"] = aa.StartIn,
                    ["Icon"] = aa.Icon,
                    ["Icon Index"] = aa.IconIndex.ToString(CultureInfo.InvariantCulture),
                    ["Disabled"] = aa.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per FlexApp One item. Unlike most module sections it has no Disabled field, so
        /// only the filter's disabled state appears in the row.
        /// </summary>
        private ReportSection GetFlexAppOnes(IEnumerable<FlexAppOne> flexAppOnes)
        {
            var rs = new ReportSection
            {
                Header = "FlexApp One"
            };

            foreach (FlexAppOne fao in flexAppOnes)
            {
                if (fao.Filter != null && !_filters.ContainsKey(fao.Filter.Id))
                {
                    _filters.Add(fao.Filter.Id, fao.Filter);
                }

                // Debug and Click To Layer are booleans shown as True or False. The cache path
                // override and the extra command-line options are shown as stored, including null
                // when they were never set.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = fao.Filter == null ? Res.NoFilterDescription : $"{fao.Filter.Name}{(fao.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = fao.Description,
                    ["Path"] = fao.Path,
                    ["Action"] = fao.Action.GetName(),
                    ["Click To Layer"] = fao.ClickToLayer.ToString(),
                    ["Debug"] = fao.Debug.ToString(),
                    ["Local Cache Path Override"] = fao.LocalCachePathOverride,
                    ["Other Command Line Options"] = fao.OtherCommandLineOptions
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per MSIX app with its path, action and local cache override. Like the FlexApp
        /// One section, it has no Disabled field.
        /// </summary>
        private ReportSection GetMsixApps(IEnumerable<MsixApp> msixApps)
        {
            var rs = new ReportSection
            {
                Header = "Msix App"
            };

            foreach (MsixApp ma in msixApps)
            {
                if (ma.Filter != null && !_filters.ContainsKey(ma.Filter.Id))
                {
                    _filters.Add(ma.Filter.Id, ma.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ma.Filter == null ? Res.NoFilterDescription : $"{ma.Filter.Name}{(ma.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ma.Description,
                    ["Path"] = ma.Path,
                    ["Action"] = ma.Action.GetName(),
                    ["LocalCacheOverridePath"] = ma.LocalCacheOverridePath,
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per App-V app. It adds the deployment and user configuration file paths to the
        /// path, action and cache override fields that the MSIX section also shows.
        /// </summary>
        private ReportSection GetAppVApps(IEnumerable<AppVApp> appvApps)
        {
            var rs = new ReportSection
            {
                Header = "App-V App"
            };

            foreach (AppVApp a in appvApps)
            {
                if (a.Filter != null && !_filters.ContainsKey(a.Filter.Id))
                {
                    _filters.Add(a.Filter.Id, a.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = a.Filter == null ? Res.NoFilterDescription : $"{a.Filter.Name}{(a.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = a.Description,
                    ["Path"] = a.Path,
                    ["Action"] = a.Action.GetName(),
                    ["LocalCacheOverridePath"] = a.LocalCacheOverridePath,
                    ["DeploymentConfigurationFile"] = a.DeploymentConfigurationFile,
                    ["UserConfigurationFile"] = a.UserConfigurationFile
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per start menu setting. The "Enable" label is fed from the State enum rather
        /// than a boolean, so it shows the enum name.
        /// </summary>
        private ReportSection GetDesktopStartMenus(IEnumerable<DesktopStartMenu> desktopStartMenus)
        {
            var rs = new ReportSection
            {
                Header = "Desktop Start Menu"
            };

            foreach (DesktopStartMenu dsm in desktopStartMenus)
            {
                if (dsm.Filter != null && !_filters.ContainsKey(dsm.Filter.Id))
                {
                    _filters.Add(dsm.Filter.Id, dsm.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = dsm.Filter == null ? Res.NoFilterDescription : $"{dsm.Filter.Name}{(dsm.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = dsm.Description,
                    ["Enable"] = dsm.State.GetName(),
                    ["Style"] = dsm.Style.GetName(),
                    ["Windows Key Behavior"] = dsm.WinKeyBehavior.GetName()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per drive mapping. Two fields are derived instead of copied: the drive letter
        /// depends on the action, and the user name passes through DecryptIfPossible.
        /// </summary>
        private ReportSection GetDriveMappings(IEnumerable<DriveMapping> driveMappings)
        {
            var rs = new ReportSection
            {
                Header = "Drive Mapping"
            };

            foreach (DriveMapping dm in driveMappings)
            {
                if (dm.Filter != null && !_filters.ContainsKey(dm.Filter.Id))
                {
                    _filters.Add(dm.Filter.Id, dm.Filter);
                }

                // Drive Letter depends on the action: SharedVhdFile gives an empty string, and any
                // other action shows DriveLetter as stored. Share Name is fed from ExplorerLabel.
                // Drive User Name is never shown raw; it is the decrypted text, the stored text
                // when decryption throws, or an empty string when nothing is stored.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = dm.Filter == null ? Res.NoFilterDescription : $"{dm.Filter.Name}{(dm.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = dm.Description,
                    ["Action"] = dm.Action.GetName(),
                    ["Process Action Post Login"] = dm.ProcessActionPostLogin.ToString(),
                    ["Disconnect Before Mapping"] = dm.DisconnectBeforeMapping.ToString(),
                    ["Hide Drive"] = dm.HideDrive.ToString(),
                    ["Drive Letter"] = dm.Action == DriveMappingActionType.SharedVhdFile ? "" : dm.DriveLetter,
                    ["Map Persistent"] = dm.MapPersistent.ToString(),
                    ["UNC Path"] = dm.UncPath,
                    ["Share Name"] = dm.ExplorerLabel,
                    ["Disabled"] = dm.Disabled.ToString(),
                    ["Drive User Name"] = DecryptIfPossible(dm.DriveUsername)
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// Turns a stored user name into display text without letting a decryption failure abort
        /// the report. Null, empty or whitespace-only input returns an empty string, and AesDecrypt
        /// is not called for it.
        /// </summary>
        private string DecryptIfPossible(string encrypted)
        {
            if (string.IsNullOrWhiteSpace(encrypted)) return "";
            // Any exception from AesDecrypt is caught and the input is returned unchanged. A value
            // that cannot be decrypted is therefore shown as stored, and the rest of the drive
            // mappings and the remaining sections are still built.
            try
            {
                return encrypted.AesDecrypt();
            }
            catch (Exception)
            {
                return encrypted;
            }
        }

        /// <summary>
        /// One row per environment variable with its variable type, name and value as stored in the
        /// configuration, plus the usual filter, description and disabled fields.
        /// </summary>
        private ReportSection GetEnvironmentVariables(IEnumerable<EnvironmentVariable> environmentVariables)
        {
            var rs = new ReportSection
            {
                Header = "Environment Variable"
            };

            foreach (EnvironmentVariable ev in environmentVariables)
            {
                if (ev.Filter != null && !_filters.ContainsKey(ev.Filter.Id))
                {
                    _filters.Add(ev.Filter.Id, ev.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ev.Filter == null ? Res.NoFilterDescription : $"{ev.Filter.Name}{(ev.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ev.Description,
                    ["VariableType"] = ev.VariableType.GetName(),
                    ["Variable"] = ev.Variable,
                    ["Value"] = ev.Value,
                    ["Disabled"] = ev.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per file association, linking an extension to an executable and its command-line
        /// options.
        /// </summary>
        private ReportSection GetFileAssociations(IEnumerable<FileAssociation> fileAssociations)
        {
            var rs = new ReportSection
            {
                Header = "File Association"
            };

            foreach (FileAssociation fa in fileAssociations)
            {
                if (fa.Filter != null && !_filters.ContainsKey(fa.Filter.Id))
                {
                    _filters.Add(fa.Filter.Id, fa.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = fa.Filter == null ? Res.NoFilterDescription : $"{fa.Filter.Name}{(fa.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = fa.Description,
                    ["Extension"] = fa.Extension,
                    ["Executable"] = fa.Executable,
                    ["Command Line Options"] = fa.CommandLineOptions,
                    ["Disabled"] = fa.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }


        /// <summary>
        /// One row per FlexApp item. All of the item's packages are packed into a single
        /// comma-separated Packages Installed field instead of getting rows of their own.
        /// </summary>
        private ReportSection GetFlexAppDias(IEnumerable<FlexAppDia> flexAppDias)
        {
            var rs = new ReportSection
            {
                Header = "FlexApp"
            };

            foreach (FlexAppDia fad in flexAppDias)
            {
                if (fad.Filter != null && !_filters.ContainsKey(fad.Filter.Id))
                {
                    _filters.Add(fad.Filter.Id, fad.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = fad.Filter == null ? Res.NoFilterDescription : $"{fad.Filter.Name}{(fad.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = fad.Description,
                    ["Playback"] = fad.Playback.GetName(),
                    ["Packages Installed"] = string.Join(", ", fad.FlexAppPackages.Select(fap => $"{fap.FlexAppPackage.Name}{(fap.UseJit ? " [CTL]" : "")}{(fap.CacheLocal ? " [Cache]" : "")}{(fap.CacheAllLocal ? " [CacheAll]" : "")}{(fap.PredictiveBlockCaching ? " [Predictive]" : "")}{(fap.Isolation ? " [Sandbox Isolation]" : "")}{(fap.FlexAppPackage.Disabled ? " (Disabled)" : "")}{new StringBuilder(" (v").Append(fap.FlexAppPackage.VersionMajor).Append(".").Append(fap.FlexAppPackage.VersionMinor).Append(".").Append(fap.FlexAppPackage.VersionBuild).Append(".").Append(fap.FlexAppPackage.VersionRevision).Append(")")}")),
                    ["Disabled"] = fad.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per folder redirection. It covers the shell folder or custom path, the redirect
        /// target, how existing files are moved or synced, exclusions and bandwidth limiting.
        /// </summary>
        private ReportSection GetFolderRedirections(IEnumerable<FolderRedirection> folderRedirections)
        {
            var rs = new ReportSection
            {
                Header = "Folder Redirection"
            };

            foreach (FolderRedirection fr in folderRedirections)
            {
                if (fr.Filter != null && !_filters.ContainsKey(fr.Filter.Id))
                {
                    _filters.Add(fr.Filter.Id, fr.Filter);
                }

                // The bandwidth limit number, formatted with the invariant culture, and its unit
                // from BandwidthSize go into separate fields. A limit of 512 is therefore "512"
                // here, and the unit's name appears in Bandwidth Size. The label for
                // OnlySyncLocalShellFolders says "Redirect" although the property name says
                // "Sync".
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = fr.Filter == null ? Res.NoFilterDescription : $"{fr.Filter.Name}{(fr.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = fr.Description,
                    ["Folder and Files"] = fr.ShellFolder.GetName(),
                    ["Custom Path"] = fr.CustomPath,
                    ["Redirection"] = fr.Redirection.GetName(),
                    ["Reset to Default"] = fr.ResetToDefault.ToString(),
                    ["Only Redirect Local Shell Folders"] = fr.OnlySyncLocalShellFolders.ToString(),
                    ["Redirect to Folder"] = fr.RedirectToFolder,
                    ["Hide Previous Path After Redirect"] = fr.HidePreviousPathAfterRedirect.ToString(),
                    ["Existing Files"] = fr.FileTransferRule.GetName(),
                    ["Only Migrate Existing Files on Primary Client"] = fr.OnlyMigrateExistingFiles.ToString(),
                    ["Remove Extraneous Files"] = fr.RemoveExtraneousFiles.ToString(),
                    ["Only Sync New Files"] = fr.OnlySyncNewFiles.ToString(),
                    ["Limit Bandwidth"] = fr.LimitBandwidth.ToString(),
                    ["Bandwidth Limit"] = fr.BandwidthLimit.ToString(CultureInfo.InvariantCulture),
                    ["Bandwidth Size"] = fr.BandwidthSize.GetName(),
                    ["Exclude"] = fr.Exclude,
                    ["Disabled"] = fr.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per INI file entry, giving the action, the file, the section, the value name and
        /// its data, all as stored.
        /// </summary>
        private ReportSection GetIniFiles(IEnumerable<IniFile> iniFiles)
        {
            var rs = new ReportSection
            {
                Header = "INI File"
            };

            foreach (IniFile inif in iniFiles)
            {
                if (inif.Filter != null && !_filters.ContainsKey(inif.Filter.Id))
                {
                    _filters.Add(inif.Filter.Id, inif.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = inif.Filter == null ? Res.NoFilterDescription : $"{inif.Filter.Name}{(inif.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = inif.Description,
                    ["Action"] = inif.Action.GetName(),
                    ["Filespec"] = inif.Filespec,
                    ["Section"] = inif.Section,
                    ["Value"] = inif.Value,
                    ["Data"] = inif.Data,
                    ["Disabled"] = inif.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per Internet Explorer setting, with the home page (from StartPage), the download
        /// directory, favorites options and the connection wizard flag.
        /// </summary>
        private ReportSection GetInternetExplorers(IEnumerable<InternetExplorer> internetExplorers)
        {
            var rs = new ReportSection
            {
                Header = "Internet Explorer"
            };

            foreach (InternetExplorer ie in internetExplorers)
            {
                if (ie.Filter != null && !_filters.ContainsKey(ie.Filter.Id))
                {
                    _filters.Add(ie.Filter.Id, ie.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ie.Filter == null ? Res.NoFilterDescription : $"{ie.Filter.Name}{(ie.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ie.Description,
                    ["Home Page"] = ie.StartPage,
                    ["Download Directory"] = ie.DownloadDirectory,
                    ["Personalized Favorite Menu"] = ie.PersonalizedFavMenu.GetName(),
                    ["Sort Favorites"] = ie.SortFavorites.ToString(),
                    ["Remove Internet Connection Wizard"] = ie.RemoveInternetConnectionWizard.ToString(),
                    ["Disabled"] = ie.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }


        /// <summary>
        /// One row per proxy setting. Script-based configuration and explicit proxy server settings
        /// appear side by side, each with its own enable flag.
        /// </summary>
        private ReportSection GetInternetProxies(IEnumerable<InternetProxy> internetProxies)
        {
            var rs = new ReportSection
            {
                Header = "Internet Proxy"
            };

            foreach (InternetProxy ip in internetProxies)
            {
                if (ip.Filter != null && !_filters.ContainsKey(ip.Filter.Id))
                {
                    _filters.Add(ip.Filter.Id, ip.Filter);
                }

                // The proxy port is formatted with the invariant culture, so it never picks up
                // culture-specific number formatting.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ip.Filter == null ? Res.NoFilterDescription : $"{ip.Filter.Name}{(ip.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ip.Description,
                    ["Detect Settings"] = ip.DetectSettings.ToString(),
                    ["Use Script"] = ip.UseScript.ToString(),
                    ["Script Address"] = ip.ScriptAddress,
                    ["Use Proxy Server"] = ip.UseProxyServer.ToString(),
                    ["Proxy Address"] = ip.ProxyAddress,
                    ["Proxy Port"] = ip.ProxyPort.ToString(CultureInfo.InvariantCulture),
                    ["Bypass Proxy For Local"] = ip.BypassProxyForLocal.ToString(),
                    ["Exclude"] = ip.Exclude,
                    ["Disabled"] = ip.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }


        /// <summary>
        /// One row per inventory item, giving its action, upload path and server URL.
        /// </summary>
        private ReportSection GetInventories(IEnumerable<Inventory> inventories)
        {
            var rs = new ReportSection
            {
                Header = "Inventory"
            };

            foreach (Inventory inv in inventories)
            {
                if (inv.Filter != null && !_filters.ContainsKey(inv.Filter.Id))
                {
                    _filters.Add(inv.Filter.Id, inv.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = inv.Filter == null ? Res.NoFilterDescription : $"{inv.Filter.Name}{(inv.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = inv.Description,
                    ["Action"] = inv.Action.GetName(),
                    ["Upload Path"] = inv.UploadPath,
                    ["Server URL"] = inv.ServerUrl,
                    ["Disabled"] = inv.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per message box. It uses the same schedule and tracking fields as the
        /// application launcher section, including the empty string for a missing specific date.
        /// </summary>
        private ReportSection GetMessageBoxes(IEnumerable<MessageBox> messageBoxes)
        {
            var rs = new ReportSection
            {
                Header = "Message Box"
            };

            foreach (MessageBox mb in messageBoxes)
            {
                if (mb.Filter != null && !_filters.ContainsKey(mb.Filter.Id))
                {
                    _filters.Add(mb.Filter.Id, mb.Filter);
                }

                // Timeout is formatted with the invariant culture, and the window style, schedule,
                // days and frequency are shown through GetName.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = mb.Filter == null ? Res.NoFilterDescription : $"{mb.Filter.Name}{(mb.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = mb.Description,
                    ["WindowTitle"] = mb.WindowTitle,
                    ["Message"] = mb.Message,
                    ["Style"] = mb.Style.GetName(),
                    ["Timeout"] = mb.Timeout.ToString(CultureInfo.InvariantCulture),
                    ["Schedule"] = mb.Schedule.GetName(),
                    ["Day of the Week"] = mb.DayOfWeek.GetName(),
                    ["Day of the Month"] = mb.DayOfMonth.GetName(),
                    ["Specific Date"] = mb.SpecificDate.HasValue ? mb.SpecificDate.Value.ToPreferredLabel() : "",
                    ["Frequency"] = mb.Frequency.GetName(),
                    ["UID"] = mb.Uid,
                    ["Tracking Path"] = mb.TrackingPath,
                    ["Disabled"] = mb.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per Office file location, naming the Office version and the folder kind through
        /// GetName along with the configured path.
        /// </summary>
        private ReportSection GetOfficeFileLocations(IEnumerable<OfficeFileLocation> officeFileLocations)
        {
            var rs = new ReportSection
            {
                Header = "Office File Location"
            };

            foreach (OfficeFileLocation ofl in officeFileLocations)
            {
                if (ofl.Filter != null && !_filters.ContainsKey(ofl.Filter.Id))
                {
                    _filters.Add(ofl.Filter.Id, ofl.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ofl.Filter == null ? Res.NoFilterDescription : $"{ofl.Filter.Name}{(ofl.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ofl.Description,
                    ["Version"] = ofl.Version.GetName(),
                    ["Folder"] = ofl.Folder.GetName(),
                    ["Path"] = ofl.Path,
                    ["Disabled"] = ofl.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per Office option. Apart from the user name and initials, every setting is an
        /// enum shown through GetName, including the four clipboard-related options.
        /// </summary>
        private ReportSection GetOfficeOptions(IEnumerable<OfficeOption> officeOptions)
        {
            var rs = new ReportSection
            {
                Header = "Office Option"
            };

            foreach (OfficeOption oo in officeOptions)
            {
                if (oo.Filter != null && !_filters.ContainsKey(oo.Filter.Id))
                {
                    _filters.Add(oo.Filter.Id, oo.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = oo.Filter == null ? Res.NoFilterDescription : $"{oo.Filter.Name}{(oo.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = oo.Description,
                    ["User Name"] = oo.UserName,
                    ["Initials"] = oo.Initials,
                    ["Personalized Menus"] = oo.PersonalizedMenus.GetName(),
                    ["Startup Dialogs"] = oo.StartupDialogs.GetName(),
                    ["Customer Feedback"] = oo.CustomerFeedback.GetName(),
                    ["Language Bar"] = oo.LanguageBar.GetName(),
                    ["Show Office Clipboard Automatically"] = oo.ShowOfficeClipboard.GetName(),
                    ["Collect without Showing Office Clipboard"] = oo.CollectWithoutShowingOfficeClipboard.GetName(),
                    ["Show Office Clipboard Icon on Taskbar"] = oo.ShowOfficeClipboardIcon.GetName(),
                    ["Show Status Near Taskbar When Copying"] = oo.ShowStatusWhenCopying.GetName(),
                    ["Disabled"] = oo.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per Outlook setting. Interval numbers are formatted with the invariant culture,
        /// and most toggles are enums shown by name rather than booleans.
        /// </summary>
        private ReportSection GetOutlooks(IEnumerable<Outlook> outlooks)
        {
            var rs = new ReportSection
            {
                Header = "Outlook"
            };

            foreach (Outlook o in outlooks)
            {
                if (o.Filter != null && !_filters.ContainsKey(o.Filter.Id))
                {
                    _filters.Add(o.Filter.Id, o.Filter);
                }

                // Clean Out Items Older Than joins two properties: the interval number, a space,
                // then the name of the interval type. A CleanOutInterval of 6 therefore starts
                // with "6 " followed by the unit's name. The other archive flags are plain
                // booleans.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = o.Filter == null ? Res.NoFilterDescription : $"{o.Filter.Name}{(o.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = o.Description,
                    ["Warn Before Permanently Deleting Items"] = o.WarnBeforePermDelete.GetName(),
                    ["Empty the Deleted Items Folder on Exit"] = o.EmptyDeleted.GetName(),
                    ["Remove Extra Lines in Plain Text Mode"] = o.RemoveExtraLinesInPlain.GetName(),
                    ["Save Copies of Messages in Sent Items Folder"] = o.SaveCopyToSentItems.GetName(),
                    ["AutoSave Unsent"] = o.AutoSaveUnsent.GetName(),
                    ["AutoSave Unsent Interval in Minutes"] = o.AutoSaveUnsentIntervalInMinutes.ToString(CultureInfo.InvariantCulture),
                    ["Message Format"] = o.MessageFormat.GetName(),
                    ["Use Microsoft Word as Editor"] = o.UseWordAsEditor.GetName(),
                    ["Prompt for a Profile to be Used"] = o.PromptForProfile.GetName(),
                    ["Auto Archive"] = o.AutoArchive.GetName(),
                    ["Auto Archive Interval in Days"] = o.AutoArchiveIntervalInDays.ToString(CultureInfo.InvariantCulture),
                    ["Prompt Before Auto Archive"] = o.PromptBeforeAutoArchive.ToString(),
                    ["Delete Expired Items"] = o.DeleteExpiredItems.ToString(),
                    ["Show Archive Folder in Folder List"] = o.ShowArchiveFolder.ToString(),
                    ["Clean Out Items Older Than"] = $"{o.CleanOutInterval.ToString(CultureInfo.InvariantCulture)} {o.CleanOutIntervalType.GetName()}",
                    ["AutoArchive Path and Filename"] = o.AutoArchiveFullPath,
                    ["Disabled"] = o.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// Path here is the module entity aliased among the using directives, not System.IO.Path.
        /// Each path item becomes a row with its action and full path.
        /// </summary>
        private ReportSection GetPaths(IEnumerable<Path> paths)
        {
            var rs = new ReportSection
            {
                Header = "Path"
            };

            foreach (Path p in paths)
            {
                if (p.Filter != null && !_filters.ContainsKey(p.Filter.Id))
                {
                    _filters.Add(p.Filter.Id, p.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = p.Filter == null ? Res.NoFilterDescription : $"{p.Filter.Name}{(p.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = p.Description,
                    ["Action"] = p.Action.GetName(),
                    ["Full Path"] = p.FullPath,
                    ["Disabled"] = p.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per portability setting. This is the only section that also fills
        /// _portabilityRulesets, which is why it must run before GetPortabilityRulesets.
        /// </summary>
        private ReportSection GetPortabilitySettings(IEnumerable<PortabilitySetting> portabilitySettings)
        {
            var rs = new ReportSection
            {
                Header = "Portability Settings"
            };

            foreach (PortabilitySetting ps in portabilitySettings)
            {
                if (ps.Filter != null && !_filters.ContainsKey(ps.Filter.Id))
                {
                    _filters.Add(ps.Filter.Id, ps.Filter);
                }

                // Rulesets are registered only here, so the rulesets section lists exactly those
                // referenced by this configuration's portability settings. For a duplicate Id the
                // first object is kept.
                if (ps.PortabilityRuleset != null && !_portabilityRulesets.ContainsKey(ps.PortabilityRuleset.Id))
                {
                    _portabilityRulesets.Add(ps.PortabilityRuleset.Id, ps.PortabilityRuleset);
                }

                // The Ruleset column reads "None" when no ruleset is attached; otherwise it shows
                // the ruleset name with " (Disabled)" for a disabled ruleset, in the same way as
                // the filter column. Save Using VSS is fed from UseVss.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ps.Filter == null ? Res.NoFilterDescription: $"{ps.Filter.Name}{(ps.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ps.Description,
                    ["Action"] = ps.Action.GetName(),
                    ["Process Action Post Login"] = ps.ProcessActionPostLogin.ToString(),
                    ["Save Only Once"] = ps.SaveOnce.ToString(),
                    ["Restore Only Once"] = ps.RestoreOnce.ToString(),
                    ["Ruleset"] = ps.PortabilityRuleset == null ? "None" : $"{ps.PortabilityRuleset.Name}{(ps.PortabilityRuleset.Disabled ? " (Disabled)" : "")}",
                    ["Apply Registry Rules"] = ps.ApplyRegistryRules.ToString(),
                    ["Isolate Subkeys"] = ps.IsolateSubkeys.ToString(),
                    ["Save Using VSS"] = ps.UseVss.ToString(),
                    ["Apply Filesystem Rules"] = ps.ApplyFilesystemRules.ToString(),
                    ["Isolate Subdirectories"] = ps.IsolateSubdirectories.ToString(),
                    ["Only Apply to Local Shell Folders"] = ps.ApplyFilesystemRulesToLocalOnly.ToString(),
                    ["Save Path"] = ps.SavePath,
                    ["Restore Once Tracking Path"] = ps.RestoreOnceTrackingPath,
                    ["UID"] = ps.Uid,
                    ["Disabled"] = ps.Disabled.ToString(),
                    ["Force Save"] = ps.ForceSave.ToString(),
                    ["Force Restore"] = ps.ForceRestore.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per shared printer, taken from the configuration's Printers collection. IP
        /// printers come from PrinterInstalls and are handled by GetIPPrinters.
        /// </summary>
        private ReportSection GetSharedPrinters(IEnumerable<Printer> sharedPrinters)
        {
            var rs = new ReportSection
            {
                Header = "Shared Printers"
            };

            foreach (Printer p in sharedPrinters)
            {
                if (p.Filter != null && !_filters.ContainsKey(p.Filter.Id))
                {
                    _filters.Add(p.Filter.Id, p.Filter);
                }

                // Port is an enum shown by name. The two "Do Not" flags are separate booleans, so
                // both are shown even when Set as Default is False.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = p.Filter == null ? Res.NoFilterDescription : $"{p.Filter.Name}{(p.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = p.Description,
                    ["Action"] = p.Action.GetName(),
                    ["Process Action Post Login"] = p.ProcessActionPostLogin.ToString(),
                    ["Shared Printer"] = p.SharedPrinter,
                    ["Port"] = p.Port.GetName(),
                    ["Auto Add"] = p.AutoAdd.ToString(),
                    ["Set as Default"] = p.SetAsDefault.ToString(),
                    ["Do Not Set as Default if Local is Default"] = p.DoNotDefaultIfLocalIsDefault.ToString(),
                    ["Do Not Capture Port if Local is on Port"] = p.DoNotCapturePortIfLocalIsOnPort.ToString(),
                    ["Disabled"] = p.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per IP printer install, listing the printer name, port name, driver and driver
        /// INF path. It has no Disabled field.
        /// </summary>
        private ReportSection GetIPPrinters(IEnumerable<PrinterInstall> ipPrinters)
        {
            var rs = new ReportSection
            {
                Header = "IP Printers"
            };

            foreach (PrinterInstall pi in ipPrinters)
            {
                if (pi.Filter != null && !_filters.ContainsKey(pi.Filter.Id))
                {
                    _filters.Add(pi.Filter.Id, pi.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = pi.Filter == null ? Res.NoFilterDescription : $"{pi.Filter.Name}{(pi.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = pi.Description,
                    ["PrinterName"] = pi.PrinterName,
                    ["PortName"] = pi.PortName,
                    ["PrinterDriver"] = pi.PrinterDriver,
                    ["PrinterDriverInfPath"] = pi.PrinterDriverInfPath
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per privilege elevation rule, giving the rule type, its action, the kind of
        /// match and the value matched.
        /// </summary>
        private ReportSection GetPrivilegeElevations(IEnumerable<PrivilegeElevation> privilegeElevations)
        {
            var rs = new ReportSection
            {
                Header = "Elevation"
            };

            foreach (PrivilegeElevation pe in privilegeElevations)
            {
                if (pe.Filter != null && !_filters.ContainsKey(pe.Filter.Id))
                {
                    _filters.Add(pe.Filter.Id, pe.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = pe.Filter == null ? Res.NoFilterDescription : $"{pe.Filter.Name}{(pe.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = pe.Description,
                    ["Type"] = pe.Type.GetName(),
                    ["Action"] = pe.Action.GetName(),
                    ["Match"] = pe.Match.GetName(),
                    ["Value"] = pe.Value,
                    ["Disabled"] = pe.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per profile cleanup, with its schedule and day fields shown through GetName.
        /// </summary>
        private ReportSection GetProfileCleanups(IEnumerable<ProfileCleanup> profileCleanups)
        {
            var rs = new ReportSection
            {
                Header = "Profile Cleanup"
            };

            foreach (ProfileCleanup pc in profileCleanups)
            {
                if (pc.Filter != null && !_filters.ContainsKey(pc.Filter.Id))
                {
                    _filters.Add(pc.Filter.Id, pc.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = pc.Filter == null ? Res.NoFilterDescription : $"{pc.Filter.Name}{(pc.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = pc.Description,
                    ["Schedule"] = pc.Schedule.GetName(),
                    ["Day of the Week"] = pc.DayOfWeek.GetName(),
                    ["Day of the Month"] = pc.DayOfMonth.GetName(),
                    ["Disabled"] = pc.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per RDP client connection. The Experience label is fed from the Bandwidth
        /// property, and most display and connection options are enums shown by name.
        /// </summary>
        private ReportSection GetRdpClients(IEnumerable<RdpClient> rdpClients)
        {
            var rs = new ReportSection
            {
                Header = "RDP Client"
            };

            foreach (RdpClient rdp in rdpClients)
            {
                if (rdp.Filter != null && !_filters.ContainsKey(rdp.Filter.Id))
                {
                    _filters.Add(rdp.Filter.Id, rdp.Filter);
                }

                // Gateway and authentication options are shown whatever the connection type, and
                // unused text fields such as GatewayName or ProgramFullPath appear as stored,
                // possibly null.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = rdp.Filter == null ? Res.NoFilterDescription : $"{rdp.Filter.Name}{(rdp.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = rdp.Description,
                    ["Action"] = rdp.Action.GetName(),
                    ["Overwrite"] = rdp.Overwrite.ToString(),
                    ["Name"] = rdp.Name,
                    ["Location"] = rdp.Location.GetName(),
                    ["Computer"] = rdp.Computer,
                    ["User Name"] = rdp.UserName,
                    ["Domain"] = rdp.Domain,
                    ["Desktop Size"] = rdp.DesktopSize.GetName(),
                    ["Color Depth"] = rdp.ColorDepth.GetName(),
                    ["Display Connection Bar"] = rdp.DisplayConnectionBar.ToString(),
                    ["Sound"] = rdp.Sound.GetName(),
                    ["Keyboard"] = rdp.Keyboard.GetName(),
                    ["Resources"] = rdp.Resources.GetName(),
                    ["Start Programs"] = rdp.StartPrograms.ToString(),
                    ["Program Full Path"] = rdp.ProgramFullPath,
                    ["Program Start In"] = rdp.ProgramStartIn,
                    ["Experience"] = rdp.Bandwidth.GetName(),
                    ["Authentication"] = rdp.Authentication.GetName(),
                    ["Gateway"] = rdp.Gateway.GetName(),
                    ["Gateway Name"] = rdp.GatewayName,
                    ["Logon"] = rdp.Logon.GetName(),
                    ["Bypass TS Gateway for Local"] = rdp.BypassTsGatewayForLocal.ToString(),
                    ["Reconnect If Connection Is Dropped"] = rdp.ReconnectOnDisconnect.ToString(),
                    ["Disabled"] = rdp.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per registry action, giving the hive, key, value name, data type and data.
        /// </summary>
        private ReportSection GetRegistries(IEnumerable<Registry> registries)
        {
            var rs = new ReportSection
            {
                Header = "Registry"
            };

            foreach (Registry r in registries)
            {
                if (r.Filter != null && !_filters.ContainsKey(r.Filter.Id))
                {
                    _filters.Add(r.Filter.Id, r.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = r.Filter == null ? Res.NoFilterDescription : $"{r.Filter.Name}{(r.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = r.Description,
                    ["Action"] = r.Action.GetName(),
                    ["Process Action Post Login"] = r.ProcessActionPostLogin.ToString(),
                    ["Hive"] = r.Hive.GetName(),
                    ["Key"] = r.Key,
                    ["Data Type"] = r.DataType.GetName(),
                    ["Value"] = r.Value,
                    ["Data"] = r.Data,
                    ["Disabled"] = r.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per registry redirection, giving the source hive and key and the target hive and
        /// key.
        /// </summary>
        private ReportSection GetRegistryRedirections(IEnumerable<RegistryRedirection> registryRedirections)
        {
            var rs = new ReportSection
            {
                Header = "Registry Redirection"
            };

            foreach (RegistryRedirection rr in registryRedirections)
            {
                if (rr.Filter != null && !_filters.ContainsKey(rr.Filter.Id))
                {
                    _filters.Add(rr.Filter.Id, rr.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = rr.Filter == null ? Res.NoFilterDescription : $"{rr.Filter.Name}{(rr.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = rr.Description,
                    ["SourceHive"] = rr.SourceHive.GetName(),
                    ["SourceKey"] = rr.SourceKey,
                    ["TargetHive"] = rr.TargetHive.GetName(),
                    ["TargetKey"] = rr.TargetKey,
                    ["Disabled"] = rr.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per shortcut. The Location field depends on the shortcut type.
        /// </summary>
        private ReportSection GetShortcuts(IEnumerable<Shortcut> shortcuts)
        {
            var rs = new ReportSection
            {
                Header = "Shortcut"
            };

            foreach (Shortcut s in shortcuts)
            {
                if (s.Filter != null && !_filters.ContainsKey(s.Filter.Id))
                {
                    _filters.Add(s.Filter.Id, s.Filter);
                }

                // For a PinnedToTaskbar shortcut the location comes from PinnedLocation; every
                // other type uses Location. The icon index is formatted with the invariant
                // culture.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = s.Filter == null ? Res.NoFilterDescription : $"{s.Filter.Name}{(s.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = s.Description,
                    ["Type"] = s.Type.GetName(),
                    ["Action"] = s.Action.GetName(),
                    ["Process Action Post Login"] = s.ProcessActionPostLogin.ToString(),
                    ["Overwrite"] = s.Overwrite.ToString(),
                    ["Name"] = s.Name,
                    ["Location"] = s.Type == ShortcutType.PinnedToTaskbar ? s.PinnedLocation.GetName() : s.Location.GetName(),
                    ["Target"] = s.Target,
                    ["Arguments"] = s.Arguments,
                    ["Window Style"] = s.WindowStyle.GetName(),
                    ["Start In"] = s.StartIn,
                    ["Icon"] = s.Icon,
                    ["Icon Index"] = s.IconIndex.ToString(CultureInfo.InvariantCulture),
                    ["Disabled"] = s.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per ThinApp package action. The "Recreate Shortcuts and Registry Keys" label is
        /// fed from CreateShortcutsAndRegistryKeys, and "Delay Desktop Refresh" from DelayRefresh.
        /// </summary>
        private ReportSection GetThinApps(IEnumerable<ThinApp> thinApps)
        {
            var rs = new ReportSection
            {
                Header = "ThinApp"
            };

            foreach (ThinApp ta in thinApps)
            {
                if (ta.Filter != null && !_filters.ContainsKey(ta.Filter.Id))
                {
                    _filters.Add(ta.Filter.Id, ta.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = ta.Filter == null ? Res.NoFilterDescription : $"{ta.Filter.Name}{(ta.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = ta.Description,
                    ["Action"] = ta.Action.GetName(),
                    ["ThinReg Location"] = ta.ThinRegLocation,
                    ["Package"] = ta.Package,
                    ["Keep Unauthorized"] = ta.KeepUnauthorized.ToString(),
                    ["Do Not Register"] = ta.DoNotRegister.ToString(),
                    ["Recreate Shortcuts and Registry Keys"] = ta.CreateShortcutsAndRegistryKeys.ToString(),
                    ["Delay Desktop Refresh"] = ta.DelayRefresh.ToString(),
                    ["Register Async"] = ta.RegisterAsync.ToString(),
                    ["Remove When Out of Scope"] = ta.RemoveWhenOutOfScope.ToString(),
                    ["Limit Bandwidth"] = ta.LimitBandwidth.ToString(),
                    ["Bandwidth Limit"] = ta.BandwidthLimit.ToString(CultureInfo.InvariantCulture),
                    ["Bandwidth Size"] = ta.BandwidthSize.GetName(),
                    ["Disabled"] = ta.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per time sync entry, listing only its server besides the usual filter,
        /// description and disabled fields.
        /// </summary>
        private ReportSection GetTimeSyncs(IEnumerable<TimeSync> timeSyncs)
        {
            var rs = new ReportSection
            {
                Header = "Time Sync"
            };

            foreach (TimeSync c in timeSyncs)
            {
                if (c.Filter != null && !_filters.ContainsKey(c.Filter.Id))
                {
                    _filters.Add(c.Filter.Id, c.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = c.Filter == null ? Res.NoFilterDescription : $"{c.Filter.Name}{(c.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = c.Description,
                    ["Server"] = c.Server,
                    ["Disabled"] = c.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per trigger point, naming the trigger type, the module it fires and the watched
        /// process. The delay and interval numbers are formatted with the invariant culture.
        /// </summary>
        private ReportSection GetTriggerPoints(IEnumerable<TriggerPoint> triggerPoints)
        {
            var rs = new ReportSection
            {
                Header = "Trigger Point"
            };

            foreach (TriggerPoint tp in triggerPoints)
            {
                if (tp.Filter != null && !_filters.ContainsKey(tp.Filter.Id))
                {
                    _filters.Add(tp.Filter.Id, tp.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = tp.Filter == null ? Res.NoFilterDescription : $"{tp.Filter.Name}{(tp.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = tp.Description,
                    ["Type"] = tp.Type.GetName(),
                    ["Module"] = tp.Module.GetName(),
                    ["Application Name"] = tp.ProcessName,
                    ["Delay In Seconds"] = tp.DelayInSeconds.ToString(CultureInfo.InvariantCulture),
                    ["Interval In Minutes"] = tp.IntervalInMinutes.ToString(CultureInfo.InvariantCulture),
                    ["INI Path"] = tp.IniPath,
                    ["Disabled"] = tp.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per user-defined alias, showing its type, name, name format and the simple and
        /// advanced fields it draws from.
        /// </summary>
        private ReportSection GetUserDefinedAliases(IEnumerable<UserDefinedAlias> userDefinedAliases)
        {
            var rs = new ReportSection
            {
                Header = "User Defined Alias"
            };

            foreach (UserDefinedAlias uda in userDefinedAliases)
            {
                if (uda.Filter != null && !_filters.ContainsKey(uda.Filter.Id))
                {
                    _filters.Add(uda.Filter.Id, uda.Filter);
                }

                // Characters is built from the substring bounds: SubstringBegin 1 and SubstringEnd
                // 5 give "1 - 5". These two numbers are interpolated without an explicit culture.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = uda.Filter == null ? Res.NoFilterDescription : $"{uda.Filter.Name}{(uda.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = uda.Description,
                    ["Alias Type"] = uda.AliasType.GetName(),
                    ["Alias Name"] = uda.AliasName,
                    ["Full Name Format"] = uda.NameFormat.GetName(),
                    ["Simple Alias Field"] = uda.SimpleAliasField.GetName(),
                    ["Advanced Alias Field"] = uda.AdvancedAliasField.GetName(),
                    ["Characters"] = $"{uda.SubstringBegin} - {uda.SubstringEnd}",
                    ["Disabled"] = uda.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per user-defined script. The "Execute" label is fed from During, and the script
        /// type and file follow.
        /// </summary>
        private ReportSection GetUserDefinedScripts(IEnumerable<UserDefinedScript> userDefinedScripts)
        {
            var rs = new ReportSection
            {
                Header = "User Defined Script"
            };

            foreach (UserDefinedScript uds in userDefinedScripts)
            {
                if (uds.Filter != null && !_filters.ContainsKey(uds.Filter.Id))
                {
                    _filters.Add(uds.Filter.Id, uds.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = uds.Filter == null ? Res.NoFilterDescription : $"{uds.Filter.Name}{(uds.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = uds.Description,
                    ["Execute"] = uds.During.GetName(),
                    ["Type"] = uds.Type.GetName(),
                    ["File"] = uds.File,
                    ["Disabled"] = uds.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per virtual disk. The mount fields depend on the mount location.
        /// </summary>
        private ReportSection GetVirtualDisks(IEnumerable<VirtualDisk> virtualDisks)
        {
            var rs = new ReportSection
            {
                Header = "Virtual Disk"
            };

            foreach (VirtualDisk vd in virtualDisks)
            {
                if (vd.Filter != null && !_filters.ContainsKey(vd.Filter.Id))
                {
                    _filters.Add(vd.Filter.Id, vd.Filter);
                }

                // Drive Letter is filled only when MountLocation is DriveLetter, and Mount Path
                // only when it is MountPath; otherwise each is an empty string. Size is formatted
                // with the invariant culture.
                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = vd.Filter == null ? Res.NoFilterDescription : $"{vd.Filter.Name}{(vd.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = vd.Description,
                    ["Mount Location"] = vd.MountLocation.GetName(),
                    ["Virtual Disk Label"] = vd.Label,
                    ["Drive Letter"] = vd.MountLocation == DiskMountLocationType.DriveLetter ? vd.DriveLetter.GetName() : "",
                    ["Mount Path"] = vd.MountLocation == DiskMountLocationType.MountPath ? vd.MountPath : "",
                    ["Storage Type"] = vd.StorageType.GetName(),
                    ["Path"] = vd.Path,
                    ["Size In GB"] = vd.SizeInGb.ToString(CultureInfo.InvariantCulture),
                    ["Enable Compression"] = vd.EnableCompression.ToString(),
                    ["Multisession"] = vd.Multisession.ToString(),
                    ["Type"] = vd.Type.GetName(),
                    ["Virtual Disk Label"] = vd.Label,
                    ["Disabled"] = vd.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// One row per Windows option. Enum-valued options show their name, while lock keys, volume
        /// and the refresh toggles print through ToString.
        /// </summary>
        private ReportSection GetWindowsOptions(IEnumerable<WindowsOption> windowsOptions)
        {
            var rs = new ReportSection
            {
                Header = "Windows Option"
            };

            foreach (WindowsOption wo in windowsOptions)
            {
                if (wo.Filter != null && !_filters.ContainsKey(wo.Filter.Id))
                {
                    _filters.Add(wo.Filter.Id, wo.Filter);
                }

                var objDict = new Dictionary<string, string>
                {
                    ["Filter"] = wo.Filter == null ? Res.NoFilterDescription : $"{wo.Filter.Name}{(wo.Filter.Disabled ? " (Disabled)" : "")}",
                    ["Description"] = wo.Description,
                    ["Rename My Computer"] = wo.RenameMyComputer,
                    ["Rename My Network"] = wo.RenameMyNetwork,
                    ["Wallpaper"] = wo.Wallpaper,
                    ["Wallpaper Style"] = wo.WallpaperStyle.GetName(),
                    ["Command Prompt Here"] = wo.CommandPromptHere.GetName(),
                    ["Tab Auto Complete"] = wo.TabAutoComplete.GetName(),
                    ["Desktop Cleanup Wizard"] = wo.DesktopCleanupWizard.GetName(),
                    ["Remove Shortcut To Prefix"] = wo.RemoveShortcutToPrefix.GetName(),
                    ["Personalized Menus"] = wo.PersonalizedMenus.GetName(),
                    ["Sort Start Menu"] = wo.SortStartMenu.ToString(),
                    ["Volume"] = wo.Volume.ToString(),
                    ["Caps Lock"] = wo.CapsLock.ToString(),
                    ["Num Lock"] = wo.NumLock.ToString(),
                    ["Scroll Lock"] = wo.ScrollLock.ToString(),
                    ["User Installed Fonts"] = wo.UserInstalledFonts.ToString(),
                    ["System Installed Fonts"] = wo.SystemInstalledFonts.ToString(),
                    ["User File Associations"] = wo.UserFileAssociations.ToString(),
                    ["Mapped Drive Refresh"] = wo.MappedDriveRefresh.ToString(),
                    ["Desktop Refresh"] = wo.DesktopRefresh.ToString(),
                    ["Restart Spooler"] = wo.RestartSpooler.ToString(),
                    ["Printer Refresh"] = wo.PrinterRefresh.ToString(),
                    ["Disabled"] = wo.Disabled.ToString()
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// Builds the host settings section as a single row whose fields are the global variables
        /// themselves. Each key becomes a label and each value its text.
        /// </summary>
        private ReportSection GetConsoleEnvironmentVariables()
        {
            var rs = new ReportSection
            {
                Header = "Global Variable Prou Settings"
            };

            var vars = _globalVariableProuSettings.Variables;
            var objDict = new Dictionary<string, string>();
            foreach (var item in vars)
            {
                // This uses indexer assignment rather than Add, so a repeated key overwrites the
                // earlier value instead of throwing.
                objDict[item.Key] = item.Value;
            }

            // The dictionary is added even when there are no variables, so this section always has
            // exactly one row, which may be empty.
            rs.Objects.Add(objDict);

            return rs;
        }


        /// <summary>
        /// One row per path override, giving the module type it applies to and the original and
        /// replacement paths.
        /// </summary>
        private ReportSection GetPathOverrides()
        {
            var rs = new ReportSection
            {
                Header = "Path Override Settings"
            };

            foreach (var pos in _pathOverrideProuSettings.OverrideSettings)
            {
                var objDict = new Dictionary<string, string>()
                {
                    ["Type"] = pos.ModuleType.GetName(),
                    ["Original Path"] = pos.OriginalPath,
                    ["Replacement Path"] = pos.ReplacementPath
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// Builds the ProfileDisk assignment section from the stored global settings. It returns
        /// null when the database manager is absent, the key lookup returns null, or the parsed
        /// settings have no group settings; Run later removes that null from Data.
        /// </summary>
        private ReportSection GetProfileDiskAssignments()
        {
            if (_prouDatabaseManager == null)
            {
                return null;
            }

            // The out value of GetKeyValue is discarded, and only the returned text is used.
            var result = _prouDatabaseManager.GetKeyValue(EnvironmentUtility.GlobalSettingKey, out _);
            if (result == null)
            {
                return null;
            }

            // The null-conditional chain covers both ParseJson returning null and a missing
            // ProfileDisk part. Either case leaves groupSettings null and skips the section.
            var hostSettings = result.ParseJson<HostSettingsDatabase>(false);
            var groupSettings = hostSettings?.ProfileDisk?.GroupSettings;
            if (groupSettings == null)
            {
                return null;
            }

            // The section is created only once group settings exist, so an empty header is never
            // produced for a missing setting. An empty list still gives a section with no rows.
            var rs = new ReportSection
            {
                Header = "ProfileDisk Assignment Settings"
            };

            foreach (var groupSetting in groupSettings)
            {
                // The assignment names are joined with "\r\n" as the separator, so several names
                // share one field. SizeInGb uses the default ToString, unlike the invariant
                // formatting used elsewhere.
                var objDict = new Dictionary<string, string>()
                {
                    ["Assignments"] = groupSetting.Assignments.Select(a => a.Name).JoinToString("\r\n"),
                    ["Path"] = groupSetting.Path,
                    ["Secondary Path"] = groupSetting.SecondaryPath,
                    ["Size (GB)"] = groupSetting.SizeInGb.ToString(),
                    ["Enable Compression"] = groupSetting.EnableCompression.ToString(),
                    ["Enable Multi-Session"] = groupSetting.EnableMultiSession.ToString(),
                };

                rs.Objects.Add(objDict);
            }

            return rs;
        }

        /// <summary>
        /// Builds every section and fills Data. The order of construction matters only because the
        /// module sections fill _filters and _portabilityRulesets, which the later calls read. The
        /// order of the Data.Add calls decides how the sections are arranged.
        /// </summary>
        private void Run(Configuration configuration)
        {
            #region Retrieve Configuration Settings Details

            // All module sections are built first. Each one records its filters, and the
            // portability one also records its rulesets, in the shared dictionaries read further
            // down. The order among these calls does not affect the result.
            ReportSection privilegeElevations = GetPrivilegeElevations(configuration.PrivilegeElevations);
            ReportSection admTemplates = GetAdministrativeTemplates(configuration.AdministrativeTemplates);
            ReportSection appRestrictions = GetApplicationRestrictions(configuration.ApplicationRestrictions);
            ReportSection appstreamApps = GetAppstreamApps(configuration.AppstreamApps);
            ReportSection flexappOnes = GetFlexAppOnes(configuration.FlexAppOnes);
            ReportSection msixApps = GetMsixApps(configuration.MsixApps);
            ReportSection appvApps = GetAppVApps(configuration.AppVApps);
            ReportSection flexappDias = GetFlexAppDias(configuration.FlexAppDias);
            ReportSection vhds = GetVirtualDisks(configuration.VirtualDisks);
            ReportSection portabilitySettings = GetPortabilitySettings(configuration.PortabilitySettings);
            ReportSection profileCleanups = GetProfileCleanups(configuration.ProfileCleanups);
            ReportSection udas = GetUserDefinedAliases(configuration.UserDefinedAliases);
            ReportSection uds = GetUserDefinedScripts(configuration.UserDefinedScripts);
            ReportSection appLaunchers = GetApplicationLaunchers(configuration.ApplicationLaunchers);
            ReportSection desktopStartMenus = GetDesktopStartMenus(configuration.DesktopStartMenus);
            ReportSection driveMappings = GetDriveMappings(configuration.DriveMappings);
            ReportSection envVars = GetEnvironmentVariables(configuration.EnvironmentVariables);
            ReportSection fileAssociations = GetFileAssociations(configuration.FileAssociations);
            ReportSection folderRedirections = GetFolderRedirections(configuration.FolderRedirections);
            ReportSection iniFiles = GetIniFiles(configuration.IniFiles);
            ReportSection internetExplorers = GetInternetExplorers(configuration.InternetExplorers);
            ReportSection internetProxies = GetInternetProxies(configuration.InternetProxies);
            ReportSection inventories = GetInventories(configuration.Inventories);
            ReportSection messageBoxes = GetMessageBoxes(configuration.MessageBoxes);
            ReportSection officeFileLocations = GetOfficeFileLocations(configuration.OfficeFileLocations);
            ReportSection officeOptions = GetOfficeOptions(configuration.OfficeOptions);
            ReportSection outlooks = GetOutlooks(configuration.Outlooks);
            ReportSection paths = GetPaths(configuration.Paths);
            ReportSection ipPrinters = GetIPPrinters(configuration.PrinterInstalls);
            ReportSection sharedPrinters = GetSharedPrinters(configuration.Printers);
            ReportSection rdpClients = GetRdpClients(configuration.RdpClients);
            ReportSection registries = GetRegistries(configuration.Registries);
            ReportSection registryRedirections = GetRegistryRedirections(configuration.RegistryRedirections);
            ReportSection shortcuts = GetShortcuts(configuration.Shortcuts);
            ReportSection thinapps = GetThinApps(configuration.ThinApps);
            ReportSection timeSyncs = GetTimeSyncs(configuration.TimeSyncs);
            ReportSection triggerPoints = GetTriggerPoints(configuration.TriggerPoints);
            ReportSection windowsOptions = GetWindowsOptions(configuration.WindowsOptions);

            #endregion

            // Must run before GetFilters: it adds the configuration's own filters to _filters, so
            // a filter referenced only by the configuration is listed in the Filters section too.
            ReportSection configurationDetails = GetConfigurationDetails(new[] { configuration });
            // _filters is complete only at this point. Calling GetFilters before the module or
            // configuration sections would leave out filters referenced only by items not yet
            // processed.
            ReportSection uFilters = GetFilters(_filters.Values);
            // The ruleset dictionary is already complete here because GetPortabilitySettings ran
            // in the block above.
            ReportSection rulesets = GetPortabilityRulesets(_portabilityRulesets.Values);
            ReportSection systemDetails = GetSystemDetails();
            ReportSection hostSettings = GetConsoleEnvironmentVariables();
            ReportSection pathOverrides = GetPathOverrides();
            ReportSection licenseDetails = GetLicenseDetails(_licenseInfo);
            // This may be null when no database manager was supplied or no ProfileDisk group
            // settings are stored.
            ReportSection profileDiskSettings = GetProfileDiskAssignments();

            // Display order is set from here on and differs from the construction order.
            // Rearranging these Add calls changes the order of sections in Data, not their
            // contents.
            Data.Add(systemDetails);
            Data.Add(licenseDetails);
            Data.Add(configurationDetails);
            Data.Add(rulesets);
            Data.Add(uFilters);
            Data.Add(privilegeElevations);
            Data.Add(appRestrictions);
            Data.Add(appstreamApps);
            Data.Add(flexappOnes);
            Data.Add(msixApps);
            Data.Add(appvApps);
            Data.Add(flexappDias);
            Data.Add(vhds);
            Data.Add(ipPrinters);
            Data.Add(sharedPrinters);
            Data.Add(driveMappings);
            Data.Add(portabilitySettings);
            Data.Add(fileAssociations);
            Data.Add(profileCleanups);
            Data.Add(udas);
            Data.Add(uds);
            Data.Add(appLaunchers);
            Data.Add(desktopStartMenus);
            Data.Add(envVars);
            Data.Add(registries);
            Data.Add(registryRedirections);
            Data.Add(admTemplates);
            Data.Add(folderRedirections);
            Data.Add(iniFiles);
            Data.Add(internetExplorers);
            Data.Add(internetProxies);
            Data.Add(inventories);
            Data.Add(messageBoxes);
            Data.Add(officeFileLocations);
            Data.Add(officeOptions);
            Data.Add(outlooks);
            Data.Add(paths);
            Data.Add(rdpClients);
            Data.Add(shortcuts);
            Data.Add(thinapps);
            Data.Add(timeSyncs);
            Data.Add(triggerPoints);
            Data.Add(windowsOptions);
            // Host variables, path overrides and ProfileDisk assignments come after all module
            // sections.
            Data.Add(hostSettings);
            Data.Add(pathOverrides);
            Data.Add(profileDiskSettings);

            // Remove any sections that ended up null
            Data.RemoveAll(section => section == null);
        }

        #endregion
    }
}
