/*
 * Stores per-user key/value records whose keys must be lowercase dashed words. For the two
 * predefined keys it parses the stored JSON into typed settings objects, so their OnRetrieve, Mask
 * and OnUpdate hooks run on read and write. Reads go through GetByKey, which filters on the key
 * and yields null or default when no record matches. Writes go through SetByKey into Update, which
 * scrubs, validates and then persists through the database manager's SetKeyValue. Change handlers
 * are kept per key in a concurrent dictionary, reached through OnChange. The typed SetByKey and
 * the predefined-key branch of the string SetByKey invoke those handlers after the write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Utility;
using Res = ProfileUnity.Localization.Properties.Res;

namespace ProfileUnity.AspNet.Manager;

/// <summary>
/// Uses the base EntityManager for GetByField, GetAll, CheckWritePermissions and PreUpdate. Its own
/// Update override ends in SetKeyValue keyed by entity.Key.
/// </summary>
public class KeyValueManager : EntityManager<KeyValue>, IKeyValueManager
{
    // Very basic key pattern check.  Good: 'hello-world', Bad: 'HelloWorld, 'hello world'
    private static readonly Regex _keyPattern = new Regex("^[a-z]{1}[a-z|-]*[a-z]$", RegexOptions.Multiline);

    // Notification references

    private readonly IDictionary<string, EventHandler<KeyValue>> _keyValueChange = new ConcurrentDictionary<string, EventHandler<KeyValue>>();

    // Predefined data types known by their KeyValue keys
    private readonly IDictionary<string, Func<string, IValue>> _predefinedKeys = new Dictionary<string, Func<string, IValue>>
    {
        {
            "proxy-settings", s => s?.ParseJson<ProxySettings>()
        },
        {
            "saml-settings", s => s?.ParseJson<SamlSettings>()
        }
    };

    public KeyValueManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
    {
    }

    /// <summary>
    /// Deserializes the stored JSON straight into TValueType, whether or not the key is predefined,
    /// and returns default when no record matches or Value is null. When masking, Mask's result
    /// replaces the value before the final cast, so it must be a TValueType or the cast throws.
    /// </summary>
    public TValueType GetByKey<TValueType>(string userId, string key, bool mask) where TValueType : IValue
    {
        FilterDefinition<KeyValue> filter = Builders<KeyValue>.Filter.Eq(kv => kv.Key, key);
        KeyValue keyValue = GetByField(userId, filter);
        if (keyValue == null)
        {
            return default(TValueType);
        }

        // OnRetrieve runs before Mask, so masking applies to the retrieved form of the value.
        IValue valueType = keyValue.Value != null ? keyValue.Value.ParseJson<TValueType>() : default(TValueType);
        valueType?.OnRetrieve();
        if (mask)
        {
            valueType = valueType?.Mask();
        }

        // Cast the interface back into the requested type.
        return (TValueType)valueType;
    }

    /// <summary>
    /// Unknown keys come back exactly as stored. For predefined keys the returned Value is
    /// re-serialized after the hooks run, so it can differ from the stored JSON.
    /// </summary>
    public KeyValue GetByKey(string userId, string key, bool mask)
    {
        FilterDefinition<KeyValue> filter = Builders<KeyValue>.Filter.Eq(kv => kv.Key, key);
        KeyValue keyValue = GetByField(userId, filter);
        if (keyValue == null)
        {
            return null;
        }

        if (!_predefinedKeys.ContainsKey(key))
        {
            return keyValue;
        }

        // We have a known data type, parse it and return it.
        IValue data = _predefinedKeys[key](keyValue.Value);
        // The predefined parsers return null for a null stored Value, so the calls below skip it.
        data?.OnRetrieve();
        if (mask)
        {
            data = data?.Mask();
        }

        keyValue.Value = data?.ToJson();
        return keyValue;
    }

    /// <summary>
    /// Each access builds a new IndexedProperty over GetIndex and SetIndex. So
    /// OnChange["proxy-settings"] += h reads through GetIndex, combines h with what it gets, and
    /// writes the result back through SetIndex.
    /// </summary>
    public IndexedProperty<string, EventHandler<KeyValue>> OnChange => new(GetIndex, SetIndex);

    /// <summary>
    /// For keys without a predefined parser, the string is stored as given and no change handlers
    /// are invoked. Predefined keys are parsed, given OnUpdate and re-serialized before Update.
    /// </summary>
    public KeyValue SetByKey(string userId, string key, string value)
    {
        KeyValue keyValue = new()
        {
            Key = key,
            Value = value,
        };
        // Update predefined data
        if (!_predefinedKeys.ContainsKey(key))
        {
            return Update(userId, keyValue);
        }

        // We have a known data type, parse it, update and serialize it.
        IValue data = _predefinedKeys[key](keyValue.Value);
        data.OnUpdate();
        keyValue.Value = data.ToJson();

        // Update and return value
        KeyValue newKeyValue = Update(userId, keyValue);
        OnKeyValueChange(newKeyValue);
        return newKeyValue;
    }

    /// <summary>
    /// OnUpdate runs on the caller's own object. The JSON returned by Update is then parsed into a
    /// fresh instance and given OnRetrieve, so the result matches what a later read would return.
    /// Handlers receive the untyped KeyValue with its JSON Value.
    /// </summary>
    public KeyValue<TValueType> SetByKey<TValueType>(string userId, string key, TValueType value) where TValueType : IValue
    {
        value.OnUpdate();
        KeyValue keyValue = new()
        {
            Key = key,
            Value = value.ToJson()
        };
        KeyValue newKeyValue = Update(userId, keyValue);
        TValueType newValueType = newKeyValue.Value.ParseJson<TValueType>();
        newValueType.OnRetrieve();
        KeyValue<TValueType> result = new()
        {
            Key = keyValue.Key,
            Value = newValueType,
        };
        OnKeyValueChange(newKeyValue);
        return result;
    }

    // Manager overrides

    protected override KeyValue CloneUpdates(string userId, ref KeyValue entity)
    {
        // Picks the first unused key. If "x - Copy" and "x - Copy (1)" exist, "x - Copy" is taken,
        // so the loop tries "x - Copy (1)" (count becomes 2), which is also taken, then "x - Copy
        // (2)" (count becomes 3), which is free and is used.
        IList<KeyValue> all = GetAll(userId);
        string oldName = entity.Key;
        string testName = "{0} - Copy{1}".F(oldName, "");
        int count = 1;
        while (all.FirstOrDefault(x => x.Key == testName) != null)
        {
            testName = "{0} - Copy{1}".F(oldName, " ({0})".F(count));
            count++;
        }

        entity.Key = testName;
        return entity;
    }

    protected override string FriendlyName(KeyValue entity)
    {
        return entity.Key;
    }

    protected override void ScrubEntity(KeyValue entity)
    {
        // Trimming runs before Validate, so surrounding whitespace does not fail the pattern
        // check.
        entity.Key = entity.Key.Trim();
    }

    /// <summary>
    /// Nothing is written unless the null check, the permission check and validation all pass.
    /// Every validation message is logged and then thrown together in one
    /// EntityValidationException.
    /// </summary>
    public override KeyValue Update(string userId, KeyValue entity)
    {
        if (entity == null)
        {
            throw new ArgumentNullException(Res.WmNoConfigurationProvided);
        }

        // See if we are allowed to write
        CheckWritePermissions(userId, entity);

        ScrubEntity(entity);
        IList<string> exceptions = Validate(entity);
        if (exceptions.Count > 0)
        {
            LogManager.Info("Entity failed to save: KeyValue");
            LogManager.Info("Exceptions: ");
            foreach (string e in exceptions)
            {
                LogManager.Info($"# {e}");
            }
        }

        if (exceptions.Count > 0)
        {
            throw new EntityValidationException(Res.EntityInvalid.F("KeyValue"), exceptions);
        }

        entity = PreUpdate(entity);
        ProuDatabaseManager.SetKeyValue(entity.Key, entity.Value, userId);
        return entity;
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first one. The pattern needs at least two
    /// letters, so "a" and "-ab" both fail.
    /// </summary>
    protected override IList<string> Validate(KeyValue entity)
    {
        // list of exceptions
        List<string> exceptions = [];

        if (entity.Key.IsEmpty())
        {
            exceptions.Add("Invalid key.");
        }

        if (entity.Key.StartsWith("global-settings", StringComparison.CurrentCultureIgnoreCase))
        {
            exceptions.Add("Key cannot contain reserved word.");
        }

        if (entity.Key.StartsWith("local-settings", StringComparison.CurrentCultureIgnoreCase))
        {
            exceptions.Add("Key cannot contain reserved word.");
        }

        if (!_keyPattern.IsMatch(entity.Key))
        {
            exceptions.Add("Keys may only contain lowercase alpha characters and dashes. Do not begin and/or end keys with a dash.  Good: 'hello-world', Bad: 'HelloWorld, 'hello world'");
        }

        string nameToCheck = entity.Key.ToLower();

        // Check for conflicting keys (case insensitive, trim the names in there). The write goes by
        // key, so the record stored under this very key is this entity.
        FilterDefinition<KeyValue> filterKey = Builders<KeyValue>.Filter.Regex(c => c.Key, new BsonRegularExpression("^" + Regex.Escape(nameToCheck) + "$", "i"));
        // A match on this same key is not a conflict, so writing an existing key overwrites it.
        // Only a stored key that differs in case is reported.
        KeyValue conflictingKey = ProuDatabaseManager.GetByField<KeyValue>(filterKey);
        if (conflictingKey != null && conflictingKey.Key != entity.Key)
        {
            exceptions.Add("'{0}' already exists.".F(conflictingKey.Key));
        }

        return exceptions;
    }

    // Eventing

    private EventHandler<KeyValue> GetIndex(string key)
    {
        // The first read of an unknown key stores a null entry. OnKeyValueChange then finds the
        // key and its null-conditional call does nothing.
        if (_keyValueChange.ContainsKey(key))
        {
            return _keyValueChange[key];
        }

        _keyValueChange.Add(key, null);
        return null;
    }

    /// <summary>
    /// Handlers run synchronously on the writing thread after the record is persisted. An exception
    /// they throw reaches the SetByKey caller even though the write has already happened.
    /// </summary>
    private void OnKeyValueChange(KeyValue keyValue)
    {
        if (_keyValueChange.ContainsKey(keyValue.Key))
        {
            _keyValueChange[keyValue.Key]?.Invoke(this, keyValue);
        }
    }

    private void SetIndex(string key, EventHandler<KeyValue> value)
    {
        // Stores the given handler as is. Compound assignment through the indexer has already
        // combined it with any handler stored for the key.
        _keyValueChange[key] = value;
    }
}
