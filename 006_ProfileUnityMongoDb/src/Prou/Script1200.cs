/*
 * Version 12.0 upgrade that wraps the single Azure AD app registration stored under the
 * "azure-ad-settings" key into a Tenants list. The old value is parsed as one registration. If it
 * has a tenant id, the value is replaced by the JSON of an object whose Tenants list holds just
 * that registration, and the record is saved.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script1200 : MongoDbUpgradeScript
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
            var azureADAppRegistration = azureADKeyVal != null ? azureADKeyVal.Value.ParseJson<AzureAppRegistration>() : null;
            // A missing record, or a registration with an empty TenantId, leaves the stored value
            // unchanged.
            if (azureADAppRegistration != null && !string.IsNullOrEmpty(azureADAppRegistration.TenantId))
            {
                azureADKeyVal.Value = new AzureADSettings { Tenants = new List<AzureAppRegistration> { azureADAppRegistration } }.ToJson();
                mongoDatabaseManager.InternalSave(azureADKeyVal);
            }
            return Version;
        }

        public override Version Version
        {
            get { return new Version(12, 0); }
        }
    }
}
