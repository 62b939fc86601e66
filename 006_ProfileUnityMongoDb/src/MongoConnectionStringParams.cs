/*
 * Plain settings object that MongoConnectionStringBuilder fills from a parsed connection string
 * and reads when building one; Servers holds each host as "host:port" text.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Mongo.Db
{
    public class MongoConnectionStringParams : IMongoConnectionStringParams
    {
        public string ReplicaSetName { get; set; }
        public string[] Servers { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }
        public string AuthenticationSource { get; set; }
        public bool UseSsl { get; set; }
    }
}
