/*
 * Version 10.1 upgrade step that changes nothing in the database; Run ignores the manager and
 * returns the Version property, 10.1.
 */
using ProfileUnity.Public.Entities;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script1010 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            return Version;
        }

        public override Version Version
        {
            get { return new Version(10, 1); }
        }
    }
}
