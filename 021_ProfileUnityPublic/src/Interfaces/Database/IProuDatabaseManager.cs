/*
 * Adds key-value access to the Mongo manager: string or typed reads, a read that also returns the
 * last-modified time, and writes that return a string.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IProuDatabaseManager : IMongoDatabaseManager
    {
        string GetKeyValue(string key);

        TValueType GetKeyValue<TValueType>(string key) where TValueType : new();

        string GetKeyValue(string key, out System.DateTime lastModified);

        string SetKeyValue(string key, string value, string userId = null);

        string GetIdAsString(object id);
    }
}
