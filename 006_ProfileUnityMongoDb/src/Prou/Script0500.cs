/*
 * Upgrade step with no data changes that only reports version 5.0, so startup records 5.0 and
 * moves on to later scripts.
 */
using MongoDB.Bson.Serialization;
using ProfileUnity.Mongo.Db.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Utility;
using System;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0500 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            #region No Changes
            #endregion

            // Returning Version is all this step does.
            return Version;
        }

        public override Version Version => new Version(5, 0);
    }
}
