/*
 * Upgrade to data version 15.0 that rewrites stored records in four stages. It moves the
 * report-caching flag from local to global settings, strips the "index" property from some grid
 * column states in each user's settings, repairs configuration RDP sizes and command-line shortcut
 * flags, and moves hiding options and the hidden-module list from the Web section into
 * Miscellaneous of the global settings. All reads and writes go through MongoDatabaseManager's
 * Internal methods, and the user and configuration passes save a record only when it changed.
 * Errors inside the first and last stages' try blocks are swallowed, but JSON parse errors outside
 * them stop the run.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ProfileUnity.Mongo.Db.Extensions;
using ProfileUnity.Mongo.Db.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script1500 : MongoDbUpgradeScript
    {
        /// <summary>
        /// Returned by Run when it finishes, so the caller gets 15.0 back.
        /// </summary>
        public override Version Version => new Version(15, 0);

        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            // Fetch global settings
            var filter = Builders<KeyValue>.Filter.Eq(kv => kv.Key, "global-settings");
            var globalSettings = mongoDatabaseManager.InternalGetByField(filter);
            var localSettingsFilter = Builders<KeyValue>.Filter.Eq(kv => kv.Key, "local-settings");
            // The result is null-checked below, so a missing key yields null rather than an
            // exception.
            var localSettings = mongoDatabaseManager.InternalGetByField(localSettingsFilter);
            if (localSettings == null)
            {
                // Fallback lookup under the key from EnvironmentUtility.LocalSettingKey when no
                // record uses "local-settings".
                localSettingsFilter = Builders<KeyValue>.Filter.Eq(kv => kv.Key, EnvironmentUtility.LocalSettingKey);
                localSettings = mongoDatabaseManager.InternalGetByField(localSettingsFilter);
            }

            // The caching move needs both records; without either it is skipped, but the later
            // stages still run.
            if (localSettings != null && globalSettings != null)
            {
                // These parses sit outside the try, so malformed JSON in either record ends the
                // whole Run.
                var jGlobalSettings = JObject.Parse(globalSettings.Value);
                var jLocalSettings = JObject.Parse(localSettings.Value);
                // A failure partway leaves earlier saves in place: global settings may already be
                // saved when the local update throws.
                try
                {
                    // Null-conditional chains read a missing Report section or flag as null, which
                    // counts as empty below.
                    var globalSettingValue = jGlobalSettings["Report"]?["EnableApplicationReportCaching"]?.ToString();
                    var localSettingValue = jLocalSettings["Report"]?["EnableApplicationReportCaching"]?.ToString();
                    // Copies only when global has no value and local has one; a local Report
                    // {"EnableApplicationReportCaching": true} puts the string "True" into global
                    // Report, because ToString gives the value's text form.
                    if (string.IsNullOrEmpty(globalSettingValue) && !string.IsNullOrEmpty(localSettingValue))
                    {
                        // A new Report object is created only when global lacks one; otherwise the
                        // flag is added beside any existing Report keys.
                        if (jGlobalSettings["Report"] == null)
                        {
                            jGlobalSettings.Add("Report", new JObject { ["EnableApplicationReportCaching"] = jLocalSettings["Report"]?["EnableApplicationReportCaching"]?.ToString() });
                        }
                        else
                        {
                            jGlobalSettings["Report"]["EnableApplicationReportCaching"] = jLocalSettings["Report"]?["EnableApplicationReportCaching"]?.ToString();
                        }
                        globalSettings.Value = jGlobalSettings.ToString();
                        mongoDatabaseManager.InternalSave(globalSettings);
                    }

                    // The local flag is removed whenever a local Report exists, even when the copy
                    // above was skipped because global already had a value.
                    var localSettingObject = jLocalSettings["Report"];

                    if (localSettingObject != null)
                    {
                        // If Report is not a JSON object, the cast below throws and the catch ends
                        // this stage.
                        if (localSettingObject["EnableApplicationReportCaching"] != null)
                        {
                            ((JObject)jLocalSettings["Report"]).Remove("EnableApplicationReportCaching");
                        }

                        // An empty Report is dropped so the local settings keep no empty object.
                        if (!jLocalSettings["Report"].Children().Any())
                        {
                            jLocalSettings.Remove("Report");
                        }

                        // Local settings are saved whenever Report existed, even if nothing was
                        // removed from it.
                        localSettings.Value = jLocalSettings.ToString();
                        mongoDatabaseManager.InternalSave(localSettings);
                    }

                }
                catch (Exception)
                {
                    // nothing to do here
                }
            }
            // remove index from various grid sorting settings that caused odd things
            foreach (var user in mongoDatabaseManager.InternalGetAll<User>(out _))
            {
                // Users with no settings object or no JSON are skipped.
                var value = user.UserSettings?.SettingsInJson;
                if (value != null)
                {
                    // Not guarded by any try, so one user's malformed settings JSON stops the run.
                    var userSettingsJson = JObject.Parse(value);
                    // Set by any of the four removals below, so each user is saved at most once.
                    var saveNeeded = false;
                    // The JSONPath filter picks the colModel entry named LastDeployedDate; "as
                    // JObject" turns a non-object match into null, and Json.NET's SelectToken
                    // throws if several entries match.
                    var indexToken = userSettingsJson["gridStates"]?["configurations"]?["colModel"]?.SelectToken("$.[?(@.name == 'LastDeployedDate')]") as JObject;
                    if (indexToken != null)
                    {
                        indexToken.Remove("index");
                        // All removals edit the same parsed tree, so the last serialization holds
                        // every removal made for this user.
                        user.UserSettings.SettingsInJson = userSettingsJson.ToString();
                        saveNeeded = true;
                    }
                    // Same removal for DateCreated in the configurations grid.
                    indexToken = userSettingsJson["gridStates"]?["configurations"]?["colModel"]?.SelectToken("$.[?(@.name == 'DateCreated')]") as JObject;
                    if (indexToken != null)
                    {
                        indexToken.Remove("index");
                        user.UserSettings.SettingsInJson = userSettingsJson.ToString();
                        saveNeeded = true;
                    }
                    // Same removal for DateCreated in the portabilities grid.
                    indexToken = userSettingsJson["gridStates"]?["portabilities"]?["colModel"]?.SelectToken("$.[?(@.name == 'DateCreated')]") as JObject;
                    if (indexToken != null)
                    {
                        indexToken.Remove("index");
                        user.UserSettings.SettingsInJson = userSettingsJson.ToString();
                        saveNeeded = true;
                    }
                    // Same removal for DateCreated in the filters grid.
                    indexToken = userSettingsJson["gridStates"]?["filters"]?["colModel"]?.SelectToken("$.[?(@.name == 'DateCreated')]") as JObject;
                    if (indexToken != null)
                    {
                        indexToken.Remove("index");
                        user.UserSettings.SettingsInJson = userSettingsJson.ToString();
                        saveNeeded = true;
                    }

                    if (saveNeeded)
                    {
                        mongoDatabaseManager.InternalSave(user);
                    }
                }
            }

            // ensure valid defaults for configurations:
            //   * rdp client - need a valid size choice, not the size of the client's window but matching the client's window
            //   * need to ensure that shortcuts that handle post process don't do client actions
            foreach (var config in mongoDatabaseManager.InternalGetAll<Configuration>(out _))
            {
                // Configurations with a null or empty RDP client list are left alone.
                if (config.RdpClients != null && config.RdpClients.Any())
                {
                    var anyChanged = false;
                    foreach (var child in config.RdpClients)
                    {
                        // IsDefined is false for stored numbers outside the enum; a size stored as
                        // 99, for example, is reset to CurrentDesktopSizes.
                        if (!Enum.IsDefined(typeof(RdpDesktopSizeType), child.DesktopSize))
                        {
                            child.DesktopSize = RdpDesktopSizeType.CurrentDesktopSizes;
                            anyChanged = true;
                        }
                    }
                    if (anyChanged)
                    {
                        // A configuration changed in both loops is saved twice; the second save
                        // holds both changes because the same object is saved.
                        mongoDatabaseManager.InternalSave(config);
                    }
                }

                if (config.Shortcuts != null && config.Shortcuts.Any())
                {
                    var anyChanged = false;
                    foreach (var child in config.Shortcuts)
                    {
                        // Only command-line shortcuts lose the post-login flag; shortcuts at other
                        // locations keep it.
                        if(child.Location == ShortcutLocationType.CommandLine && child.ProcessActionPostLogin)
                        {
                            child.ProcessActionPostLogin = false;
                            anyChanged = true;
                        }
                    }
                    if (anyChanged)
                    {
                        mongoDatabaseManager.InternalSave(config);
                    }
                }
            }
            // Move/Set hidden configuration modules
            try
            {
                // Read again because the first stage may have saved a newer global settings value.
                globalSettings = mongoDatabaseManager.InternalGetByField(filter);
                if (globalSettings == null)
                {
                    // With no stored record, a new one holding an empty JSON object is built and
                    // saved at the end of this stage.
                    globalSettings = new KeyValue
                    {
                        Key = "global-settings",
                        Value = "{}"
                    };
                }
                var settingsObject = JObject.Parse(globalSettings.Value);
                // When a Web section exists, each of the six hiding options found there moves to
                // Miscellaneous.
                if (settingsObject["Web"] != null)
                {
                    if (settingsObject["Miscellaneous"] == null)
                    {
                        settingsObject["Miscellaneous"] = new JObject();
                    }

                    if (settingsObject["Web"]["HideLwAppCatalog"] != null)
                    {
                        // Json.NET copies a token that already has a parent when it is assigned,
                        // so removing the Web original leaves the Miscellaneous copy intact.
                        settingsObject["Miscellaneous"]["HideLwAppCatalog"] = settingsObject["Web"]["HideLwAppCatalog"];
                        // The value's parent is its property, so Remove deletes the whole key from
                        // Web.
                        settingsObject["Web"]["HideLwAppCatalog"]?.Parent?.Remove();
                    }
                    if (settingsObject["Web"]["HideFlexDiskManagement"] != null)
                    {
                        settingsObject["Miscellaneous"]["HideFlexDiskManagement"] = settingsObject["Web"]["HideFlexDiskManagement"];
                        settingsObject["Web"]["HideFlexDiskManagement"]?.Parent?.Remove();
                    }
                    if (settingsObject["Web"]["HideExternalWebLinks"] != null)
                    {
                        settingsObject["Miscellaneous"]["HideExternalWebLinks"] = settingsObject["Web"]["HideExternalWebLinks"];
                        settingsObject["Web"]["HideExternalWebLinks"]?.Parent?.Remove();
                    }
                    if (settingsObject["Web"]["EnableSecureBannerText"] != null)
                    {
                        settingsObject["Miscellaneous"]["EnableSecureBannerText"] = settingsObject["Web"]["EnableSecureBannerText"];
                        settingsObject["Web"]["EnableSecureBannerText"]?.Parent?.Remove();
                    }
                    if (settingsObject["Web"]["GovModeBanner"] != null)
                    {
                        settingsObject["Miscellaneous"]["GovModeBanner"] = settingsObject["Web"]["GovModeBanner"];
                        settingsObject["Web"]["GovModeBanner"]?.Parent?.Remove();
                    }
                    if (settingsObject["Web"]["GovModeLoginBanner"] != null)
                    {
                        settingsObject["Miscellaneous"]["GovModeLoginBanner"] = settingsObject["Web"]["GovModeLoginBanner"];
                        settingsObject["Web"]["GovModeLoginBanner"]?.Parent?.Remove();
                    }
                }
                else
                {
                    // An empty Web section is added so the Web lookups below read null instead of
                    // failing.
                    settingsObject["Web"] = new JObject();
                }

                // Needed when Web was absent, because only the Web branch above creates
                // Miscellaneous.
                if (settingsObject["Miscellaneous"] == null)
                {
                    settingsObject["Miscellaneous"] = new JObject();
                }

                // ToObject throws if the stored value is not a string array; the catch then skips
                // this stage and nothing is saved.
                List<string> hiddenConfigurationModules = settingsObject["Web"]?["HiddenConfigurationModules"]?.ToObject<List<string>>();
                if (hiddenConfigurationModules == null)
                {
                    // With no stored list, the full default of twelve module codes is used.
                    hiddenConfigurationModules = new List<string> { "dsm", "fau", "pc", "mp", "ini", "ie", "ip", "mb", "ofl", "oo", "o", "ts" };
                }
                else
                {
                    // An existing list gains any of these eleven codes it lacks, and "pc" is not
                    // among them; the Distinct call afterwards also removes duplicates already
                    // stored, keeping first occurrences in order.
                    if (!hiddenConfigurationModules.Contains("ini"))
                    {
                        hiddenConfigurationModules.Add("ini");
                    }
                    if (!hiddenConfigurationModules.Contains("ie"))
                    {
                        hiddenConfigurationModules.Add("ie");
                    }
                    if (!hiddenConfigurationModules.Contains("ip"))
                    {
                        hiddenConfigurationModules.Add("ip");
                    }
                    if (!hiddenConfigurationModules.Contains("mb"))
                    {
                        hiddenConfigurationModules.Add("mb");
                    }
                    if (!hiddenConfigurationModules.Contains("ofl"))
                    {
                        hiddenConfigurationModules.Add("ofl");
                    }
                    if (!hiddenConfigurationModules.Contains("oo"))
                    {
                        hiddenConfigurationModules.Add("oo");
                    }
                    if (!hiddenConfigurationModules.Contains("o"))
                    {
                        hiddenConfigurationModules.Add("o");
                    }
                    if (!hiddenConfigurationModules.Contains("ts"))
                    {
                        hiddenConfigurationModules.Add("ts");
                    }
                    if (!hiddenConfigurationModules.Contains("dsm"))
                    {
                        hiddenConfigurationModules.Add("dsm");
                    }
                    if (!hiddenConfigurationModules.Contains("fau"))
                    {
                        hiddenConfigurationModules.Add("fau");
                    }
                    if (!hiddenConfigurationModules.Contains("mp"))
                    {
                        hiddenConfigurationModules.Add("mp");
                    }

                    // ensure no duplicates
                    hiddenConfigurationModules = hiddenConfigurationModules.Distinct().ToList();
                }
                if (settingsObject["Miscellaneous"] == null)
                {
                    settingsObject["Miscellaneous"] = new JObject();
                }
                // The list is written under Miscellaneous and replaces any list already there.
                settingsObject["Miscellaneous"]["HiddenConfigurationModules"] = JArray.FromObject(hiddenConfigurationModules);
                // remove any existing ones
                if (settingsObject["Web"] != null && settingsObject["Web"]["HiddenConfigurationModules"] != null)
                {
                    // The old Web copy is removed so the list is stored only under Miscellaneous.
                    settingsObject["Web"]["HiddenConfigurationModules"]?.Parent?.Remove();
                }
                // Saved whether or not anything changed, which also stores a record built in this
                // stage.
                globalSettings.Value = settingsObject.ToString();
                mongoDatabaseManager.InternalSave(globalSettings);
            }
            catch (Exception)
            {
            }

            // The version is returned even when the guarded stages failed silently.
            return Version;
        }
    }
}
