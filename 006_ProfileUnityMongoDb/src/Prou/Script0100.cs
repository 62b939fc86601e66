/*
 * Seeds a newly created database with the default groups, users and FlexDisk servers, which are
 * deserialized from embedded BSON resources, and marks the environment as a first-time install.
 * Groups are inserted before users. The script reports version 1.0.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization;
using ProfileUnity.Mongo.Db.Properties;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0100 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            EnvironmentUtility.FirstTimeInstall = true;

            IEnumerable<Group> groups = BsonSerializer.Deserialize<List<Group>>(Resources.DefaultGroups);
            mongoDatabaseManager.InsertBatch(groups);

            IEnumerable<User> users = BsonSerializer.Deserialize<List<User>>(Resources.DefaultUsers);
            mongoDatabaseManager.InsertBatch(users);

            // Both replacements are plain text replacements over the whole resource string, so
            // every occurrence of "localhost" or of the display name is rewritten with the
            // machine's FQDN before deserialization.
            IEnumerable<FlexDiskServer> flexDiskServers = BsonSerializer.Deserialize<List<FlexDiskServer>>(Resources.DefaultFlexDiskServers.Replace("localhost", EnvironmentUtility.Fqdn).Replace("Local FlexDisk Server", "FlexDisk Server " + EnvironmentUtility.Fqdn));
            mongoDatabaseManager.InsertBatch(flexDiskServers);
        
            return Version;
        }

        public override Version Version => new Version(1, 0);
    }
}
