/*
 * Version 14.0 upgrade that renames the Tenants property to AppRegistrations in the stored
 * "azure-ad-settings" JSON. Then, as in the 13.0 step, it copies the first registration's ClientId
 * into Azure group membership filter rules that have no client id. The rename is a plain text
 * replacement of the quoted key followed by a colon. The renamed value is saved before any filter
 * is touched.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    // AzureADSettings keyValueStore value changed: Renamed property renamed from Tenants to AppRegistrations
    internal class Script1400 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            var azureADSettingsFilter = MongoDB.Driver.Builders<KeyValue>.Filter.Eq(kv => kv.Key,
                "azure-ad-settings");
            var azureADKeyVal = mongoDatabaseManager.InternalGetByField<KeyValue>(azureADSettingsFilter);
            if (azureADKeyVal != null)
            {
                // Only the exact text "Tenants": with no space before the colon is matched; a
                // value written with other spacing is saved unchanged.
                azureADKeyVal.Value = azureADKeyVal.Value.Replace("\"Tenants\":", "\"AppRegistrations\":");
                mongoDatabaseManager.InternalSave(azureADKeyVal);
                // The value is parsed again after the rename; a setting with no AppRegistrations
                // list is skipped. The null check always passes at this point.
                var appRegistration = azureADKeyVal != null
                    ? azureADKeyVal.Value.ParseJson<AzureADSettings>().AppRegistrations?.FirstOrDefault()
                    : null;

                // Here the check is on ClientId rather than TenantId as in version 13.0; without a
                // client id there is nothing to copy.
                if (appRegistration != null && !string.IsNullOrEmpty(appRegistration.ClientId))
                {
                    long totalCount;
                    IList<Filter> filters = mongoDatabaseManager.InternalGetAll<Filter>(out totalCount);
                    foreach (Filter filter in filters)
                    {
                        foreach (FilterRule filterRule in filter.FilterRules)
                        {
                            if (filterRule.ConditionType == FilterConditionType.AzureGroupMembership)
                            {
                                // Rules that already hold a ClientId keep it, and a filter is
                                // saved again after each rule that changes.
                                if (filterRule.ClientId == null)
                                {
                                    filterRule.ClientId = appRegistration.ClientId;
                                    mongoDatabaseManager.InternalSave(filter);
                                }
                            }
                        }
                    }
                }
            }
            return Version;
        }

        public override Version Version
        {
            get { return new Version(14, 0); }
        }
    }
}
