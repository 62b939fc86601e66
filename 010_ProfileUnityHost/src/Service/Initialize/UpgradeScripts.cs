/*
 * Applies stock-content updates and one-time upgrade steps when the host starts. Process stores
 * the logger, database manager and settings in static fields, then runs CheckForStockFileUpdates
 * and then CheckForUpgradeSteps; every other method reads those fields, so nothing here works
 * before Process has run. Stock updates come from an "update" folder next to the executable. Its
 * subfolders hold ".json" export files, which are imported or merged by name, and ".remove" files,
 * which delete entities by name; each file that is handled is deleted. The upgrade step reads a
 * version from a ".upgrade" file and adjusts host settings for installs older than 6.8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using Path = System.IO.Path;

namespace ProfileUnity.Host.Service.Initialize
{
    internal static class UpgradeScripts
    {
        /// <summary>
        /// Shared by every method below and assigned only by Process; they stay null until it runs.
        /// </summary>
        private static IHostProuSettings _hostProuSettings;
        private static ILogManager _logManager;
        private static IProuDatabaseManager _prouDatabaseManager;

        /// <summary>
        /// Handles each removal file by parsing it as an export object and removing every listed
        /// item by name. Any exception inside the try, including one thrown from removeIt, sends
        /// that file to the fallback, which uses the file name as the entity name instead. The file
        /// is deleted after either path, so each removal file is acted on once.
        /// </summary>
        private static void RemoveEntities<T>(List<FileInfo> removals, IList<T> existingEntities, Func<T, string> getName, Func<InitializeService.ExportObject, IList<T>> getItems) where T : ProuEntity
        {
            foreach (var file in removals)
            {
                _logManager.Debug($"UpgradeScripts.RemoveEntities Removal filename: {file.FullName}");
                try
                {
                    var rawContent = File.ReadAllText(file.FullName);
                    var exportObject = rawContent.ParseJson<InitializeService.ExportObject>();
                    foreach (var item in getItems(exportObject))
                        removeIt(getName(item), existingEntities, getName);
                }
                catch (Exception)
                {
                    // Fallback
                    _logManager.Warn($"UpgradeScripts.RemoveEntities Failed to parse the removal file ({file.FullName}; using named match");
                    // Strips up to two extensions. For example, "Foo.json.remove" becomes
                    // "Foo.json" and then "Foo", while "Foo.remove" becomes "Foo" in one step.
                    var name = Path.GetFileNameWithoutExtension(file.Name);
                    if (name.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase))
                        name = Path.GetFileNameWithoutExtension(name);
                    removeIt(name, existingEntities, getName);
                }
                _logManager.Info($"UpgradeScripts.RemoveEntities Removing file: {file.FullName}");
                // An exception thrown from removeIt inside the fallback escapes the catch, so in
                // that case this delete is not reached and the file stays in the folder.
                File.Delete(file.FullName);
            }
        }

        /// <summary>
        /// Finds the first entity whose name matches case-insensitively and deletes it only when
        /// both CreatedBy and LastModifiedBy are "ProfileUnity-Internal" and no configuration
        /// references its Id. For types other than Filter and PortabilityRuleset, the usage query
        /// returns an empty list, so a matching Template is deleted whenever it is unmodified.
        /// existingEntities is not changed here, so later lookups in the same list still find
        /// entries that were deleted.
        /// </summary>
        private static void removeIt<T>(string itemName, IList<T> existingEntities, Func<T, string> getName) where T : ProuEntity
        {
            _logManager.Debug($"Entity name to remove: {itemName}");
            var found = existingEntities.FirstOrDefault(t => getName(t).EqualsIc(itemName));
            if (found != null)
                if (found.CreatedBy == "ProfileUnity-Internal" && found.LastModifiedBy == "ProfileUnity-Internal")
                {
                    // Matches by database Id rather than by name, because configurations store
                    // references by Id.
                    var users = GetConfigurationsOfTypeUsingId(typeof (T), found.Id);
                    if (users.Count == 0)
                    {
                        _prouDatabaseManager.Delete<T>(found.Id);
                        _logManager.Info($"UpgradeScripts.removeIt Removed entity:{typeof(T).Name} {found.Id} {itemName}");
                    }
                    else
                    {
                        _logManager.Info($"UpgradeScripts.removeIt Skipped entity ({typeof (T).Name} {found.Id} {itemName}) because it is in use by at least one configuration");
                    }
                }
                else
                {
                    _logManager.Info($"UpgradeScripts.removeIt Skipped user modified entity: {typeof(T).Name} {found.Id} {itemName}");
                }
            else
                _logManager.Info($"UpgradeScripts.removeIt Entity to remove not found: {typeof (T).Name} {itemName}");
        }

        /// <summary>
        /// Merges each item of each export file into the database by name. A read or parse failure
        /// is not caught here, so it propagates to the caller and the file is left in place. Items
        /// are decided one at a time against the snapshot in existingEntities; entities created in
        /// this call are not added to that snapshot.
        /// </summary>
        private static void UpdateEntities<T>(List<FileInfo> updates, IList<T> existingEntities, Func<T, string> getName, Func<InitializeService.ExportObject, IList<T>> getItems) where T : ProuEntity
        {
            foreach (var file in updates)
            {
                var rawContent = File.ReadAllText(file.FullName);
                var exportObject = rawContent.ParseJson<InitializeService.ExportObject>();
                foreach (var item in getItems(exportObject))
                {
                    var itemName = getName(item);
                    var found = existingEntities.FirstOrDefault(t => getName(t).EqualsIc(itemName));
                    // Three cases. A name match that has not been modified by a user is
                    // overwritten. A name match that has been modified is skipped. With no name
                    // match, the item is skipped if its Id already belongs to another entity;
                    // otherwise it is saved as a new entity with its own Id.
                    if (found != null)
                    {
                        if (found.CreatedBy == "ProfileUnity-Internal" && found.LastModifiedBy == "ProfileUnity-Internal")
                        {
                            // Reuses the stored Id so the saved item carries the identity of the
                            // entity it replaces, keeping configuration references by Id valid.
                            item.Id = found.Id;
                            _logManager.Info($"Updated entity: {itemName} - Id: {found.Id}");
                            _prouDatabaseManager.Save(item);
                        }
                        else
                        {
                            _logManager.Info($"Skipped user modified entity: {itemName}");
                        }
                    }
                    else if (existingEntities.Any(t => t.Id.Equals(item.Id)))
                    {
                        _logManager.Info($"Skipped entity: {itemName} - Id: {item.Id} because the id already exists.");
                    }
                    else
                    {
                        _logManager.Info($"Created new entity: {itemName} - Id: {item.Id}");
                        _prouDatabaseManager.Save(item);
                    }
                }
                // Reached only after every item in the file has been handled, so a failure partway
                // through leaves the file to be read again on the next start.
                File.Delete(file.FullName);
            }
        }

        /// <summary>
        /// Each while loop runs at most once: both exits are breaks, so the loops act as blocks
        /// that can end early. The folders are handled in a fixed order (templates, rulesets,
        /// filters, configurations). Within each folder, removals run before updates, and both use
        /// the same entity snapshot read once from the database. GetFiles reads only the top level
        /// of each folder.
        /// </summary>
        private static void CheckForStockFileUpdates()
        {
            var updateFolder = new DirectoryInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, "update"));
            if (!updateFolder.Exists) return;
            var templateFolder = new DirectoryInfo(Path.Combine(updateFolder.FullName, "templates"));
            var rulesetFolder = new DirectoryInfo(Path.Combine(updateFolder.FullName, "rulesets"));
            var filterFolder = new DirectoryInfo(Path.Combine(updateFolder.FullName, "filters"));
            var configurationFolder = new DirectoryInfo(Path.Combine(updateFolder.FullName, "configurations"));
            // check for Templates
            while (templateFolder.Exists)
            {
                // Extensions are compared case-insensitively. Files with any other extension are
                // ignored and left where they are.
                var dbFiles = templateFolder.GetFiles();
                var updateFiles = dbFiles.Where(f => f.Extension.EqualsIc(".json")).ToList();
                var removeFiles = dbFiles.Where(f => f.Extension.EqualsIc(".remove")).ToList();
                //if no work to be done in this folder, bail out
                if (updateFiles.Count < 1 && removeFiles.Count < 1)
                    break;
                _logManager.Info($"Found {updateFiles.Count} update and {removeFiles.Count} removal files for Templates...");
                // One snapshot is shared by removals and updates, so an entity removed by a
                // ".remove" file still appears to UpdateEntities if an update file lists the same
                // name.
                var existingEntities = _prouDatabaseManager.GetAll<Template>();
                RemoveEntities(removeFiles, existingEntities, itm => itm.Name, exportObj => exportObj.Templates);
                UpdateEntities(updateFiles, existingEntities, itm => itm.Name, exportObj => exportObj.Templates);
                break;
            }

            // check for PortabilityRulesets
            while (rulesetFolder.Exists)
            {
                var dbFiles = rulesetFolder.GetFiles();
                var updateFiles = dbFiles.Where(f => f.Extension.EqualsIc(".json")).ToList();
                var removeFiles = dbFiles.Where(f => f.Extension.EqualsIc(".remove")).ToList();
                //if no work to be done in this folder, bail out
                if (updateFiles.Count < 1 && removeFiles.Count < 1)
                    break;
                _logManager.Info($"Found {updateFiles.Count} update and {removeFiles.Count} removal files for PortabilityRulesets...");
                var existingEntities = _prouDatabaseManager.GetAll<PortabilityRuleset>();
                RemoveEntities(removeFiles, existingEntities, itm => itm.Name, exportObj => exportObj.PortabilityRulesets);
                UpdateEntities(updateFiles, existingEntities, itm => itm.Name, exportObj => exportObj.PortabilityRulesets);
                break;
            }

            // check for Filters
            while (filterFolder.Exists)
            {
                var dbFiles = filterFolder.GetFiles();
                var updateFiles = dbFiles.Where(f => f.Extension.EqualsIc(".json")).ToList();
                var removeFiles = dbFiles.Where(f => f.Extension.EqualsIc(".remove")).ToList();
                //if no work to be done in this folder, bail out
                if (updateFiles.Count < 1 && removeFiles.Count < 1)
                    break;
                _logManager.Info($"Found {updateFiles.Count} update and {removeFiles.Count} removal files for Filters...");
                var existingEntities = _prouDatabaseManager.GetAll<Filter>();
                RemoveEntities(removeFiles, existingEntities, itm => itm.Name, exportObj => exportObj.Filters);
                UpdateEntities(updateFiles, existingEntities, itm => itm.Name, exportObj => exportObj.Filters);
                break;
            }

            // Configurations skip the CreatedBy/LastModifiedBy and in-use checks used for the
            // other types. A configuration with a matching name is deleted regardless of who
            // changed it.
            while (configurationFolder.Exists)
            {
                var dbFiles = configurationFolder.GetFiles();
                var updateFiles = dbFiles.Where(f => f.Extension.EqualsIc(".json")).ToList();
                var removeFiles = dbFiles.Where(f => f.Extension.EqualsIc(".remove")).ToList();
                //if no work to be done in this folder, bail out
                if (updateFiles.Count < 1 && removeFiles.Count < 1)
                    break;
                _logManager.Info($"Found {updateFiles.Count} update and {removeFiles.Count} removal files for Configurations...");
                var existingEntities = _prouDatabaseManager.GetAll<Configuration>();
                foreach (var file in removeFiles)
                {
                    // Only one extension is stripped and the file content is never read.
                    // "Foo.remove" targets "Foo", but "Foo.json.remove" targets "Foo.json".
                    var remove = Path.GetFileNameWithoutExtension(file.Name);
                    var found = existingEntities.FirstOrDefault(t => t.Name.EqualsIc(remove));
                    if (found != null)
                        _prouDatabaseManager.Delete<Configuration>(found.Id);
                    // Logged even when no configuration matched, and the file is deleted in both
                    // cases.
                    _logManager.Info($"Removed configuration: {remove}");
                    File.Delete(file.FullName);
                }

                foreach (var file in updateFiles)
                {
                    var rawContent = File.ReadAllText(file.FullName);
                    var exportObject = rawContent.ParseJson<InitializeService.ExportObject>();
                    foreach (var configuration in exportObject.Configurations)
                    {
                        // Replacement is delete-then-save. The incoming configuration keeps its
                        // own Id instead of taking the old one, unlike UpdateEntities.
                        var found = existingEntities.FirstOrDefault(t => t.Name.EqualsIc(configuration.Name));
                        if (found != null)
                        {
                            _prouDatabaseManager.Delete<Configuration>(found.Id);
                            _logManager.Info($"Removed configuration: {found.Name}");
                        }
                        _prouDatabaseManager.Save(configuration);
                        // Runs inside the per-configuration loop, so the file is deleted once its
                        // first configuration has been saved; an export with no configurations
                        // leaves its file in place.
                        File.Delete(file.FullName);
                    }
                }
                break;
            }

            // clean out the update folder
            if (updateFolder.Exists)
                updateFolder.RemoveEmptyDirectories();
        }

        /// <summary>
        /// Treats the ".upgrade" file as a one-shot marker: it is deleted whether or not its first
        /// line matched and whether or not the upgrade steps succeeded. Only the first line is
        /// read.
        /// </summary>
        private static void CheckForUpgradeSteps()
        {
            var upgradeFile = new FileInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, ".upgrade"));
            if (!upgradeFile.Exists) return;
            // An empty upgrade file is read as one empty line, which does not match below, so the
            // file is still deleted.
            var lines = File.ReadLines(upgradeFile.FullName).ToList();
            if (lines.Count == 0) lines.Add(string.Empty);
            _logManager.Info("Upgrade file found with content: " + lines[0].Trim());
            var match = Regex.Match(lines[0].Trim(), @"^((?:\d*.){3}\d*) ([A-F0-9]*)(?: *(\d{4}-\d{2}-\d{2}))*$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var version = new Version(match.Groups[1].Value);
                try
                {
                    ProcessSystemUpgradeScripts(version);
                }
                catch (Exception ex)
                {
                    // Upgrade failures are logged and swallowed so that startup continues and the
                    // marker file is still removed; the steps are not retried on a later start.
                    _logManager.Error(ex, "Check for upgr step");
                }
            }
            File.Delete(upgradeFile.FullName);
        }

        /// <summary>
        /// The static fields are assigned before either check runs because both checks depend on
        /// them. Stock file updates always run before the upgrade steps.
        /// </summary>
        public static void Process(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IHostProuSettings hostProuSettings)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            _hostProuSettings = hostProuSettings;
            _logManager.Info("Checking database for any needed updates...");
            CheckForStockFileUpdates();
            CheckForUpgradeSteps();
        }

        /// <summary>
        /// Changes host settings in memory and saves them only if something changed. The
        /// communication-type choice applies only below 6.8; clearing placeholder paths runs for
        /// every version that reaches here.
        /// </summary>
        private static void ProcessSystemUpgradeScripts(Version version)
        {
            bool modified = false;
            if (version < new Version(6, 8))
            {
                _logManager.Info("Updating with 6.8 System Scripts");
                // True only if some group path starts with two backslashes and is neither of the
                // two placeholder paths. For example, a real path such as
                // "\\fs\disks\%username%.vhdx" selects MessageQueueing, while a list holding only
                // placeholders or local paths selects Database.
                var hasUnc = _hostProuSettings.ProfileDisk.GroupSettings.Any(gs => !gs.Path.EqualsIc(@"\\server\share\%username%\VHDX-ProfileDisk\%username%.vhdx") && !gs.Path.EqualsIc(@"\\server\share\%username%\VHD-ProfileDisk\%username%.vhd") && gs.Path.StartsWith(@"\\"));
                _hostProuSettings.MessageQueuing.CommunicationType = hasUnc ? CommunicationType.MessageQueueing : CommunicationType.Database;
                modified = true;
            }
            foreach (var groupSetting in _hostProuSettings.ProfileDisk.GroupSettings)
            {
                // The placeholder paths are cleared to null so that they are no longer treated as
                // configured locations.
                if (groupSetting.Path.EqualsIc(@"\\server\share\%username%\VHDX-ProfileDisk\%username%.vhdx") || groupSetting.Path.EqualsIc(@"\\server\share\%username%\VHD-ProfileDisk\%username%.vhd"))
                {
                    groupSetting.Path = null;
                    modified = true;
                }
            }
            if (modified)
                _hostProuSettings.Save(true, false, false, false);
        }

        /// <summary>
        /// Returns the configurations that reference the given Id, used by removeIt as an "in use"
        /// check. For Filter, a configuration matches if any of three top-level filter Id fields
        /// equals the Id, or if any element of the listed module collections has that FilterId.
        /// Module collections not listed here are not checked. For PortabilityRuleset, only
        /// PortabilitySettings entries are checked. Any other type gets an empty list.
        /// </summary>
        private static IList<Configuration> GetConfigurationsOfTypeUsingId(Type type, string id)
        {
            if (type == typeof(Filter))
            {
                var builder = Builders<Configuration>.Filter;
                var f = builder.Eq(configuration => configuration.FilterId, id);
                var l = builder.Eq(configuration => configuration.LogFilterId, id);
                var fct = builder.Eq(configuration => configuration.FlexappCacheThrottleFilterId, id);
                var am = builder.ElemMatch(configuration => configuration.AdministrativeTemplates, Builders<AdministrativeTemplate>.Filter.Eq(m => m.FilterId, id));
                var al = builder.ElemMatch(configuration => configuration.ApplicationLaunchers, Builders<ApplicationLauncher>.Filter.Eq(m => m.FilterId, id));
                var ar = builder.ElemMatch(configuration => configuration.ApplicationRestrictions, Builders<ApplicationRestriction>.Filter.Eq(m => m.FilterId, id));
                var aa = builder.ElemMatch(configuration => configuration.AppstreamApps, Builders<AppstreamApp>.Filter.Eq(m => m.FilterId, id));
                var ma = builder.ElemMatch(configuration => configuration.MsixApps, Builders<MsixApp>.Filter.Eq(m => m.FilterId, id));
                var v5 = builder.ElemMatch(configuration => configuration.AppVApps, Builders<AppVApp>.Filter.Eq(m => m.FilterId, id));
                var d = builder.ElemMatch(configuration => configuration.DriveMappings, Builders<DriveMapping>.Filter.Eq(m => m.FilterId, id));
                var ds = builder.ElemMatch(configuration => configuration.DesktopStartMenus, Builders<DesktopStartMenu>.Filter.Eq(m => m.FilterId, id));
                var ev = builder.ElemMatch(configuration => configuration.EnvironmentVariables, Builders<EnvironmentVariable>.Filter.Eq(m => m.FilterId, id));
                var fa = builder.ElemMatch(configuration => configuration.FileAssociations, Builders<FileAssociation>.Filter.Eq(m => m.FilterId, id));
                var fd = builder.ElemMatch(configuration => configuration.FlexAppDias, Builders<FlexAppDia>.Filter.Eq(m => m.FilterId, id));
                var fus = builder.ElemMatch(configuration => configuration.FlexAppUias, Builders<FlexAppUia>.Filter.Eq(m => m.FilterId, id));
                var fr = builder.ElemMatch(configuration => configuration.FolderRedirections, Builders<FolderRedirection>.Filter.Eq(m => m.FilterId, id));
                var iniFiles = builder.ElemMatch(configuration => configuration.IniFiles, Builders<IniFile>.Filter.Eq(m => m.FilterId, id));
                var iex = builder.ElemMatch(configuration => configuration.InternetExplorers, Builders<InternetExplorer>.Filter.Eq(m => m.FilterId, id));
                var ip = builder.ElemMatch(configuration => configuration.InternetProxies, Builders<InternetProxy>.Filter.Eq(m => m.FilterId, id));
                var ivs = builder.ElemMatch(configuration => configuration.Inventories, Builders<ProfileUnity.Public.Entities.Modules.Inventory>.Filter.Eq(m => m.FilterId, id));
                var mp = builder.ElemMatch(configuration => configuration.MapiProfiles, Builders<MapiProfile>.Filter.Eq(m => m.FilterId, id));
                var mb = builder.ElemMatch(configuration => configuration.MessageBoxes, Builders<MessageBox>.Filter.Eq(m => m.FilterId, id));
                var ofl = builder.ElemMatch(configuration => configuration.OfficeFileLocations, Builders<OfficeFileLocation>.Filter.Eq(m => m.FilterId, id));
                var oo = builder.ElemMatch(configuration => configuration.OfficeOptions, Builders<OfficeOption>.Filter.Eq(m => m.FilterId, id));
                var ol = builder.ElemMatch(configuration => configuration.Outlooks, Builders<Outlook>.Filter.Eq(m => m.FilterId, id));
                var paths = builder.ElemMatch(configuration => configuration.Paths, Builders<ProfileUnity.Public.Entities.Modules.Path>.Filter.Eq(m => m.FilterId, id));
                var ps = builder.ElemMatch(configuration => configuration.PortabilitySettings, Builders<PortabilitySetting>.Filter.Eq(m => m.FilterId, id));
                var pt = builder.ElemMatch(configuration => configuration.Printers, Builders<Printer>.Filter.Eq(m => m.FilterId, id));
                var pe = builder.ElemMatch(configuration => configuration.PrivilegeElevations, Builders<PrivilegeElevation>.Filter.Eq(m => m.FilterId, id));
                var pc = builder.ElemMatch(configuration => configuration.ProfileCleanups, Builders<ProfileCleanup>.Filter.Eq(m => m.FilterId, id));
                var rd = builder.ElemMatch(configuration => configuration.RdpClients, Builders<RdpClient>.Filter.Eq(m => m.FilterId, id));
                var r = builder.ElemMatch(configuration => configuration.Registries, Builders<Registry>.Filter.Eq(m => m.FilterId, id));
                var rrs = builder.ElemMatch(configuration => configuration.RegistryRedirections, Builders<RegistryRedirection>.Filter.Eq(m => m.FilterId, id));
                var s = builder.ElemMatch(configuration => configuration.Shortcuts, Builders<Shortcut>.Filter.Eq(m => m.FilterId, id));
                var ta = builder.ElemMatch(configuration => configuration.ThinApps, Builders<ThinApp>.Filter.Eq(m => m.FilterId, id));
                var ts = builder.ElemMatch(configuration => configuration.TimeSyncs, Builders<TimeSync>.Filter.Eq(m => m.FilterId, id));
                var tps = builder.ElemMatch(configuration => configuration.TriggerPoints, Builders<TriggerPoint>.Filter.Eq(m => m.FilterId, id));
                var uds = builder.ElemMatch(configuration => configuration.UserDefinedAliases, Builders<UserDefinedAlias>.Filter.Eq(m => m.FilterId, id));
                var udscr = builder.ElemMatch(configuration => configuration.UserDefinedScripts, Builders<UserDefinedScript>.Filter.Eq(m => m.FilterId, id));
                var vd = builder.ElemMatch(configuration => configuration.VirtualDisks, Builders<VirtualDisk>.Filter.Eq(m => m.FilterId, id));
                var w = builder.ElemMatch(configuration => configuration.WindowsOptions, Builders<WindowsOption>.Filter.Eq(m => m.FilterId, id));
                var pi = builder.ElemMatch(configuration => configuration.PrinterInstalls, Builders<PrinterInstall>.Filter.Eq(m => m.FilterId, id));

                var filters = new List<FilterDefinition<Configuration>>();
                filters.Add(f);
                filters.Add(l);
                filters.Add(fct);
                filters.Add(am);
                filters.Add(al);
                filters.Add(ar);
                filters.Add(aa);
                filters.Add(ma);
                filters.Add(v5);
                filters.Add(d);
                filters.Add(ds);
                filters.Add(ev);
                filters.Add(fa);
                filters.Add(fd);
                filters.Add(fus);
                filters.Add(fr);
                filters.Add(iniFiles);
                filters.Add(iex);
                filters.Add(ip);
                filters.Add(ivs);
                filters.Add(mp);
                filters.Add(mb);
                filters.Add(ofl);
                filters.Add(oo);
                filters.Add(ol);
                filters.Add(paths);
                filters.Add(ps);
                filters.Add(pt);
                filters.Add(pe);
                filters.Add(pc);
                filters.Add(rd);
                filters.Add(r);
                filters.Add(rrs);
                filters.Add(s);
                filters.Add(ta);
                filters.Add(ts);
                filters.Add(tps);
                filters.Add(uds);
                filters.Add(udscr);
                filters.Add(vd);
                filters.Add(w);
                filters.Add(pi);
                // All 42 conditions are joined with OR, so a reference in any one of them is
                // enough to return the configuration.
                var usingId = builder.Or(filters);
                return _prouDatabaseManager.GetAll<Configuration>(usingId);
            }
            if (type == typeof(PortabilityRuleset))
            {
                var cfg = Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PortabilitySettings, Builders<PortabilitySetting>.Filter.Eq(m => m.PortabilityRulesetId, id));
                return _prouDatabaseManager.GetAll<Configuration>(cfg);
            }
            // An empty result means "not in use", so removeIt lets every other entity type be
            // deleted without a usage check.
            return new List<Configuration>();
        }
    }
}
