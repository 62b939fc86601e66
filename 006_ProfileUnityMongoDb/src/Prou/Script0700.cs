/*
 * Upgrade step for version 7.0 that changes no data: Run ignores the manager and returns the
 * Version property, 7.0.
 */
using System;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0700 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            return Version;
        }

        public override Version Version
        {
            get { return new Version(7, 0); }
        }
    }
}
