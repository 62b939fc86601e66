/*
 * Upgrade step that changes no data and only reports version 2.0, so the database version moves
 * past it.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.Mongo.Db.Prou
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    internal class Script0200 : MongoDbUpgradeScript
    {
        /// <summary>
        /// Returning Version is what lets the startup loop record 2.0 and skip this script on later
        /// runs.
        /// </summary>
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            return Version;
        }

        public override Version Version => new Version(2, 0);
    }
}
