/*
 * Version 13.0 upgrade that fills in the client id on Azure group membership filter rules that
 * have none. It reads the first app registration from the Tenants list under the
 * "azure-ad-settings" key. When that registration has a tenant id, its ClientId is copied into
 * each such rule of every stored filter.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    // Add new fields
    internal class Script1300 : MongoDbUpgradeScript
    {
        private class AzureADSettings
        {
            public IEnumerable<AzureAppRegistration> Tenants { get; set; }
        }

        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            var azureADSettingsFilter = MongoDB.Driver.Builders<KeyValue>.Filter.Eq(kv => kv.Key,
                "azure-ad-settings");
            var azureADKeyVal = mongoDatabaseManager.InternalGetByField<KeyValue>(azureADSettingsFilter);
            // Reads the Tenants layout written at version 12.0. Only the first registration is
            // used, and a setting with no Tenants list is skipped.
            var appRegistration = azureADKeyVal?.Value.ParseJson<AzureADSettings>().Tenants
                ?.FirstOrDefault();

            // Without a usable registration no filter is read or changed.
            if (appRegistration != null &&
                !string.IsNullOrEmpty(appRegistration.TenantId))
            {
                long totalCount;
                IList<Filter> filters = mongoDatabaseManager.InternalGetAll<Filter>(out totalCount);
                foreach (Filter filter in filters)
                {
                    foreach (FilterRule filterRule in filter.FilterRules)
                    {
                        if (filterRule.ConditionType == Public.Enums.FilterConditionType.AzureGroupMembership)
                        {
                            // Rules that already hold a ClientId, even an empty string, keep it.
                            if (filterRule.ClientId == null)
                            {
                                filterRule.ClientId = appRegistration.ClientId;
                                // The filter is saved once for each rule updated, so a filter with
                                // two such rules is saved twice; the second save carries both
                                // changes.
                                mongoDatabaseManager.InternalSave(filter);
                            }
                        }
                    }
                }
            }

            return Version;
        }

        public override Version Version
        {
            get { return new Version(13, 0); }
        }
    }
}
