/*
 * Blocking helpers over the MongoDB driver: one forces a server round trip, the other reads every
 * document of a collection.
 */
using MongoDB.Driver;

namespace ProfileUnity.Mongo.Db.Extensions
{
    public static class MongoExtensions
    {
        public static void Connect(this IMongoClient mongoClient)
        {
            mongoClient.ListDatabasesAsync().Result.ToListAsync();
        }

        public static List<TType> FindAll<TType>(this IMongoCollection<TType> collection) => collection.Find(FilterDefinition<TType>.Empty).ToListAsync().Result;
    }
}
