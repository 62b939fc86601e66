/*
 * Maps entity types to BSON serialization settings and MongoDB collection names for the
 * ProfileUnity database, reads and writes key/value records, and brings an existing database up to
 * the current schema. The constructor names the database, registers every class map through
 * AddMapClass and then fills Collections. The key/value methods all look up a KeyValue record by
 * its Key field through GetByField. A new database is seeded by Script0100. At startup, each
 * upgrade script newer than the stored DatabaseVersion runs in ascending order, and each result is
 * recorded through UpdateDatabaseVersion.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using ProfileUnity.Mongo.Db.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    public sealed class ProuDatabaseManager : MongoDatabaseManager, IProuDatabaseManager
    {
        public ProuDatabaseManager(ILogManager logManager, ICommandFactory commandFactory, IDatabaseProuSettings databaseProuSettings, ICertificateManager certificateManager, IWindowsServiceManager windowsServiceManager, IWebProuSettings webProuSettings = null)
            : base(logManager, commandFactory, databaseProuSettings, certificateManager, windowsServiceManager, webProuSettings)
        {
            DatabaseName = "ProfileUnityDotNet";
            // Class maps are registered here in the constructor, before Collections is set and
            // before any read or write can go through this manager.
            MapClasses();
            // ConfigurationWithRevisions and Configuration both resolve to "Configurations", so
            // the two types are read from and written to the same documents.
            Collections = new Dictionary<Type, string>
            {
                { typeof(RolePermission), "RolePermissions" },
                { typeof(KeyValue), "KeyValues" },
                { typeof(ConfigurationWithRevisions), "Configurations" },
                { typeof(Configuration), "Configurations" },
                { typeof(ConfigurationMeta), "ConfigurationMeta" },
                { typeof(Filter), "Filters" },
                { typeof(FlexAppPackage), "FlexAppPackages" },
                { typeof(FlexDiskServer), "FlexDiskServers" },
                { typeof(Group), "Groups" },
                { typeof(PortabilityRuleset), "PortabilityRulesets" },
                { typeof(Template), "Templates" },
                { typeof(User), "Users" },
                { typeof(AuditRecord), "AuditRecords" },
                { typeof(License), "License" },
                { typeof(LicenseUser), "LicenseUser" },
                { typeof(LicenseUserPoll), "LicenseUserPoll" },
                { typeof(FailedLicenseUser), "FailedLicenseUser" },
                { typeof(CloudCredential), "CloudCredentials" },
                { typeof(LicenseAwsRecord), "LicenseAwsRecords" },
                { typeof(LicenseServerContactAddress), "LicenseServerContactAddress" },
                { typeof(FlexAppStat), "FlexAppStats" },
                { typeof(EntityLock), "EntityLocks" }
            };
        }

        /// <summary>
        /// Discards the timestamp and returns the raw stored string, which is null when no record
        /// has this key.
        /// </summary>
        public string GetKeyValue(string key)
        {
            DateTime lastModified;
            return GetKeyValue(key, out lastModified);
        }

        /// <summary>
        /// When IsNotEmpty rejects the stored value, the method returns a freshly constructed
        /// TValueType instead of null. Otherwise the string is parsed as JSON into that type.
        /// </summary>
        public TValueType GetKeyValue<TValueType>(string key) where TValueType : new()
        {
            DateTime lastModified;
            string value = GetKeyValue(key, out lastModified);
            if (value.IsNotEmpty())
            {
                return value.ParseJson<TValueType>(false);
            }
            return new TValueType();
        }

        /// <summary>
        /// A missing record yields a null value with lastModified set to DateTime.MinValue, so
        /// callers can tell that nothing was found without catching an exception.
        /// </summary>
        public string GetKeyValue(string key, out DateTime lastModified)
        {
            FilterDefinition<KeyValue> filter = Builders<KeyValue>.Filter.Eq(k => k.Key, key);
            KeyValue keyValue = GetByField(filter);
            lastModified = keyValue?.DateLastModified ?? DateTime.MinValue;
            return keyValue?.Value;
        }

        /// <summary>
        /// Works as an upsert: it reuses the record that matches the key, or builds a new one
        /// carrying only the key, sets its value and saves it with the optional user id. The
        /// returned string is taken from the saved entity.
        /// </summary>
        public string SetKeyValue(string key, string value, string userId = null)
        {
            // An empty key, as judged by IsEmpty, is rejected before any lookup happens.
            if (key.IsEmpty()) throw new ArgumentNullException(key);
            FilterDefinition<KeyValue> filter = Builders<KeyValue>.Filter.Eq(k => k.Key, key);
            KeyValue keyValue = GetByField(filter) ?? new KeyValue {Key = key};
            keyValue.Value = value;
            return Save(keyValue, userId).Value;
        }

        /// <summary>
        /// Each map calls AutoMap and then adjusts it. UnmapProperty keeps navigation objects such
        /// as Filter, Group, FlexAppPackage and PortabilityRuleset out of the stored documents, so
        /// only their id fields persist.
        /// </summary>
        private void MapClasses()
        {
            #region MongoEntities

            AddMapClass<MongoEntity>(cm =>
            {
                cm.AutoMap();
                // Ids are serialized as BSON strings rather than ObjectIds, and every entity
                // derived from MongoEntity inherits this.
                cm.GetMemberMap(c => c.Id).SetSerializer(new StringSerializer(MongoDB.Bson.BsonType.String));

                // Stored fields with no matching property are skipped during deserialization
                // instead of throwing. The inherited flag carries the same tolerance to derived
                // classes.
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region ProuEntities

            AddMapClass<ProuEntity>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region RolePermission

            AddMapClass<RolePermission>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region Configuration

            AddMapClass<Configuration>(cm =>
            {
                cm.AutoMap();
                cm.UnmapProperty(c => c.Filter);
                cm.UnmapProperty(c => c.LogFilter);
                cm.UnmapProperty(c => c.FlexappCacheThrottleFilter);

                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region KeyValue

            AddMapClass<KeyValue>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region Modules
            
            AddMapClass<FilteredConfigurationSetting>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
                cm.UnmapProperty(c => c.Filter);
            });

            // Unlike most maps here, this map and the PortabilitySetting map do not set
            // ignore-extra-elements themselves.
            AddMapClass<FlexAppDiasToFlexAppPackages>(cm =>
            {
                cm.AutoMap();
                cm.UnmapProperty(c => c.FlexAppPackage);
            });

            AddMapClass<PortabilitySetting>(cm =>
            {
                cm.AutoMap();
                cm.UnmapProperty(c => c.PortabilityRuleset);
            });

            #endregion

            #region User

            AddMapClass<User>(cm =>
            {
                cm.AutoMap();
                cm.UnmapProperty(c => c.Group);
                // Marking GroupId as required makes the driver fail to deserialize a user document
                // that lacks this element.
                cm.GetMemberMap(c => c.GroupId).SetIsRequired(true);
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region AuditRecord

            AddMapClass<AuditRecord>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region License

            AddMapClass<License>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region LicenseUser

            AddMapClass<LicenseUser>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region LicenseUserPoll

            AddMapClass<LicenseUserPoll>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region FailedLicenseUser

            AddMapClass<FailedLicenseUser>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region LicenseAwsRecord

            AddMapClass<LicenseAwsRecord>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region FlexAppStat

            AddMapClass<FlexAppStat>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion

            #region EntityLock

            AddMapClass<EntityLock>(cm =>
            {
                cm.AutoMap();
                cm.SetIgnoreExtraElements(true);
                cm.SetIgnoreExtraElementsIsInherited(true);
            });

            #endregion
        }

        /// <summary>
        /// A brand-new database goes straight to the version returned by Script0100, which is 1.0.
        /// The startup loop then applies the later scripts.
        /// </summary>
        protected override void PopulateNewDatabaseValues()
        {
            UpdateDatabaseVersion(new Script0100().Run(this));
        }

        protected override void RunStartupScripts()
        {
            // Where is evaluated lazily while the loop runs, so each script is compared against
            // DatabaseVersion as it stands after the previous script ran. The list has to stay in
            // ascending order. For example, a database at 4.0 skips Script0200, Script0300 and
            // Script0400, because 4.0 < 4.0 is false, and starts with Script0500 at 5.0.
            foreach (IMongoDbUpgradeScript script in new List<IMongoDbUpgradeScript>
            {
                new Script0200(),
                new Script0300(),
                new Script0400(),
                new Script0500(),
                new Script0600(),
                new Script0700(),
                new Script0800(),
                new Script0900(),
                new Script0910(),
                new Script1000(),
                new Script1010(),
                new Script1100(),
                new Script1200(),
                new Script1300(),
                new Script1310(),
                new Script1400(),
                new Script1410(),
                new Script1500(),
                new Script1510()
            }.Where(script => DatabaseVersion.Version < script.Version))
            {
                LogManager.Info("Upgrading database from {0} to {1}".F(DatabaseVersion.Version, script.Version));
                // The version is recorded after each script, so an interrupted upgrade resumes at
                // the next unapplied script instead of starting over.
                UpdateDatabaseVersion(script.Run(this));
            }
        }
    }
}
