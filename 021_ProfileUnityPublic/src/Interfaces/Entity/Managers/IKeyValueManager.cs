/*
 * Key-value entity manager. OnChange is indexed by a string and yields a KeyValue event handler.
 * Reads and writes come in plain and typed IValue forms, and mask defaults to false.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;
using System;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IKeyValueManager : IEntityManager<KeyValue>
    {
        IndexedProperty<string, EventHandler<KeyValue>> OnChange { get; }

        TValueType GetByKey<TValueType>(string userId, string key, bool mask = false) where TValueType : IValue;

        KeyValue GetByKey(string userId, string key, bool mask = false);

        KeyValue SetByKey(string userId, string key, string value);

        KeyValue<TValueType> SetByKey<TValueType>(string userId, string key, TValueType value) where TValueType : IValue;
    }
}
