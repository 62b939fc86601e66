/*
 * Clears the license user and license user poll collections when the first stored license is in
 * calculate-only mode, then reports version 9.1.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using System;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    // Clean license user tables when the license only calculates usage
    internal class Script0910 : MongoDbUpgradeScript
    {

        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            long totalCount;
            var licenses = mongoDatabaseManager.InternalGetAll<License>(out totalCount);
            // An empty license list ends the step early without deleting anything.
            if (licenses != null && licenses.Count == 0)
                return Version;
            // Only the first license returned is looked at; any other licenses do not affect the
            // outcome.
            License license = licenses.FirstOrDefault();
            if (license == null)
                return Version;
            if (license.Mode == LicenseModeType.CalculateOnly)
            {
                // Both collections are emptied in full, with no per-user check.
                mongoDatabaseManager.DeleteAll<LicenseUser>();
                mongoDatabaseManager.DeleteAll<LicenseUserPoll>();

            }

            return Version;
        }

        public override Version Version
        {
            get { return new Version(9, 1); }
        }
    }
}
