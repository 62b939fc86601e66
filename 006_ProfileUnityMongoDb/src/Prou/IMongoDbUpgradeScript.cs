/*
 * Contract for a versioned upgrade step run against a MongoDatabaseManager, returning a version.
 */
using ProfileUnity.Mongo.Db.Prou;

namespace ProfileUnity.Mongo.Db.Prou
{
    public interface IMongoDbUpgradeScript
    {
        Version Version { get; }
        Version Run(MongoDatabaseManager mongoDatabaseManager);
    }
}
