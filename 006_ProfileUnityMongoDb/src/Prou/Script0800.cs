using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;
using System;

namespace ProfileUnity.Mongo.Db.Prou
{
    /// <summary>
    /// Deletes all templates the first time a PU server connects to MongoDb 
    /// so they will have to configure and save templates on a fresh install
    /// </summary>
    internal class Script0800 : MongoDbUpgradeScript
    {

        /// <summary>
        /// Templates are removed only when EnvironmentUtility.FirstTimeInstall is set; an existing
        /// install keeps its templates and the step just returns version 8.0.
        /// </summary>
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            if (EnvironmentUtility.FirstTimeInstall)
            {
                long totalCount;
                foreach (var template in
                    mongoDatabaseManager.InternalGetAll<Template>(out totalCount))
                {
                    // Each template is deleted by its Id, one call per document, using the list
                    // read before the loop began.
                    mongoDatabaseManager.InternalDelete<Template>(template.Id, null);
                }
            }
            return Version;
        }

        public override Version Version
        {
            get { return new Version(8, 0); }
        }
    }
}
