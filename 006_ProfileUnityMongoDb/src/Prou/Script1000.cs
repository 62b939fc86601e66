/*
 * Version 10.0 upgrade that rewrites several collections in one pass. It sets every stored user to
 * the Active Directory type, turns each legacy valid group in the global settings into a linked
 * user under the group named "Users", and makes sure the Web authentication mode includes Basic.
 * It then empties the license user and failed license user collections, and renames localhost flex
 * disk servers to this machine's FQDN. It also moves single logoff and startup script fields of
 * templates into script lists, and appends a bundled set of Windows options to configurations that
 * have portability settings. The global settings record is read once and serves both the group
 * step and the authentication step.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script1000 : MongoDbUpgradeScript
    {
        /// <summary>
        /// Minimal shapes used only to read the legacy ValidGroups list out of the global settings
        /// JSON.
        /// </summary>
        private class ActiveDirectory
        {
            public List<string> ValidGroups { get; set; }
        }

        private class LegacyGroupSettings
        {
            public ActiveDirectory ActiveDirectory { get; set; }
        }

        /// <summary>
        /// Template shape that still carries the legacy single-script fields, so old documents can
        /// be read with those values before they are moved into script lists.
        /// </summary>
        internal class OldTemplate : Template
        {
            public string LogoffScriptName { get; set; }
            public string LogoffScriptParameter { get; set; }
            public string StartupScriptName { get; set; }
            public string StartupScriptParameter { get; set; }
        }

        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            // Default to BAD "pass through" users (any); if there are settings... use them

            foreach (var user in mongoDatabaseManager.InternalGetAll<User>(out _))
            {
                // Every existing user is saved one at a time with the Active Directory type,
                // whatever type it had before.
                user.Type = UserCategoryType.ActiveDirectory;
                mongoDatabaseManager.InternalSave(user);
            }

            // Looked up by exact name; its Id becomes the GroupId of each user created from a
            // valid group below.
            var fqdnUsersGroup = mongoDatabaseManager.InternalGetByField<Group>(
                MongoDB.Driver.Builders<Group>.Filter.Eq(g => g.Name, "Users"));

            var globalSettingsFilter = MongoDB.Driver.Builders<KeyValue>.Filter.Eq(kv => kv.Key,
                    "global-settings");

            var keyVal =
                mongoDatabaseManager.InternalGetByField<KeyValue>(globalSettingsFilter);
            // With no global settings record this is null and no group users are created; the same
            // keyVal is reused by the authentication step.
            var json = keyVal != null ? keyVal.Value.ParseJson<LegacyGroupSettings>() : null;
            if (json?.ActiveDirectory?.ValidGroups != null)
                foreach (var validGroup in json.ActiveDirectory.ValidGroups)
                {
                    var user = new User
                    {
                        Name = validGroup,
                        LinkToLdap = true,
                        GroupId = fqdnUsersGroup.Id,
                        Type = UserCategoryType.ActiveDirectory
                    };
                    mongoDatabaseManager.InternalSave(user);
                }

            // Update AuthenticationMode in KeyValues DB table for the version 6.9.3 - 8
            // Reads "global-settings" and changes "AuthenticationMode" property from
            // "Basic" to "Basic,Ldap" by default, or change to "Basic,existingOptions... /comma separated/"
            // if Basic not already included (i.e. Console in this case)

            if (keyVal != null)
            {
                // Parsing sits outside the try, so malformed JSON is not caught by the catch
                // below.
                var jobj = Newtonsoft.Json.Linq.JObject.Parse(keyVal.Value);
                // Any exception inside the try, such as indexing into a Web section that is
                // absent, is swallowed and the record is then not saved.
                try
                {
                    var authenticationModes = jobj["Web"]?["AuthenticationMode"]?.ToString();
                    // Example: a missing or empty value gives "Basic,Ldap"; "Ldap" gives
                    // "Basic,Ldap"; "basic,Ldap" already contains basic (case ignored) and is kept
                    // as is.
                    if (authenticationModes == null || string.IsNullOrEmpty(authenticationModes))
                        authenticationModes = "Basic,Ldap";
                    else if (authenticationModes.IndexOf("basic", StringComparison.OrdinalIgnoreCase) < 0)
                        authenticationModes = "Basic," + authenticationModes;
                    jobj["Web"]["AuthenticationMode"] = authenticationModes;
                    keyVal.Value = jobj.ToString();
                    mongoDatabaseManager.InternalSave(keyVal);
                }
                catch (Exception) { }
            }

            // Both license user collections are emptied unconditionally.
            mongoDatabaseManager.DeleteAll<LicenseUser>();
            mongoDatabaseManager.DeleteAll<FailedLicenseUser>();

            var flexDiskServers = mongoDatabaseManager.InternalGetAll<FlexDiskServer>(out _);
            // Renaming happens only when no server already has this machine's FQDN as its address
            // (case ignored); then every server addressed "localhost" takes the FQDN as both
            // address and name.
            if (!flexDiskServers.Any(x => x.Address.Equals(EnvironmentUtility.Fqdn, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var flexDiskServer in flexDiskServers)
                {
                    if (flexDiskServer.Address.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        flexDiskServer.Address = EnvironmentUtility.Fqdn;
                        flexDiskServer.Name    = EnvironmentUtility.Fqdn;
                        mongoDatabaseManager.InternalSave(flexDiskServer);
                    }
                }
            }

            // Templates are read through the OldTemplate shape so the legacy script fields are
            // filled in.
            var legacyTemplates = mongoDatabaseManager.InternalGetAll<OldTemplate>(out long _);
            foreach (var oldTemplate in legacyTemplates)
            {
                // A non-empty script name becomes a one-element script list with its parameter; an
                // empty name leaves the existing list untouched.
                if (oldTemplate.LogoffScriptName.IsNotEmpty())
                    oldTemplate.LogoffScripts = new List<GpoScript>
                {
                    new GpoScript{CmdLine = oldTemplate.LogoffScriptName, Parameters = oldTemplate.LogoffScriptParameter}
                };
                if (oldTemplate.StartupScriptName.IsNotEmpty())
                    oldTemplate.StartupScripts = new List<GpoScript>
                {
                    new GpoScript{CmdLine = oldTemplate.StartupScriptName, Parameters = oldTemplate.StartupScriptParameter}
                };
                // The object saved is the Template produced by MapTo, not the OldTemplate itself.
                var newTemplate = oldTemplate.MapTo<Template>();
                mongoDatabaseManager.InternalSave(newTemplate);
            }

            // The bundled resource is deserialized once, and the same option objects are appended
            // to each qualifying configuration.
            var settings = JsonSerializer<List<WindowsOption>>.Deserialize(
                Properties.Resources._684ConfigUpgradeForWinOptions);
            long totalCount;
            IList<Configuration> configurations =
                mongoDatabaseManager.InternalGetAll<Configuration>(out totalCount);
            foreach (Configuration configuration in configurations)
            {
                // Configurations with no portability settings are left unchanged and are not
                // saved.
                if (configuration.PortabilitySettings.Count > 0)
                {
                    configuration.WindowsOptions.AddRange(settings);
                    mongoDatabaseManager.InternalSave(configuration);
                }
            }

            return Version;
        }

        public override Version Version 
        {
            get { return new Version(10, 0); }
        }
    }
}
