using ProfileUnity.Public.Entities;
using System;

namespace ProfileUnity.Mongo.Db.Prou
{
    // Add new Value to OperatingSystems for AzureADUser support in Filters
    internal class Script1310 : MongoDbUpgradeScript
    {
        /// <summary>
        /// Upgrade step that changes no data; its Run only reports version 13.1.
        /// </summary>
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            return Version;
        }

        public override Version Version 
        {
            get { return new Version(13, 1); }
        }
    }
}
