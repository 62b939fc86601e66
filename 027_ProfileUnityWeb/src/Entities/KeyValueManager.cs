#region

using Newtonsoft.Json;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Entities.KeyValueTypes.Abstract;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Roles.UserRoles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

#endregion

namespace ProfileUnity.Web.Entities {
    #region

    /// <summary>
    /// Named settings stored per key. Keys listed in _predefinedKeys are parsed into typed values,
    /// pass through OnUpdate/OnRetrieve/Mask and raise change notifications; any other key is
    /// stored and returned as the raw string.
    /// </summary>
    public class KeyValueManager : EntityManager<KeyValue>, IKeyValueManager {
        /// <summary>
        /// Accepts lowercase letters and dashes of at least two characters, with a letter at each
        /// end, so "ab" and "hello-world" match while "a", "-ab" and "Ab" fail. The character class
        /// also admits '|' as a middle character.
        /// </summary>
        private static readonly Regex _keyPattern = new Regex(@"^[a-z]{1}[a-z|-]*[a-z]$", RegexOptions.Multiline);

        private readonly IDictionary<string, EventHandler<KeyValue>> _keyValueChange =
            new ConcurrentDictionary<string, EventHandler<KeyValue>>();

        /// <summary>
        /// A null stored value maps to a null IValue here, because the parsers use ?. on the input.
        /// </summary>
        private readonly IDictionary<string, Func<string, IValue>> _predefinedKeys = new Dictionary<string, Func<string, IValue>>
        {
            {"proxy-settings", s => s?.ParseJson<ProxySettings>()},
            {"saml-settings", s => s?.ParseJson<SamlSettings>()}
        };

        public KeyValueManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager) {}

        /// <summary>
        /// Returns default (null for reference types) when no record exists or its stored value is
        /// null. Masking runs after OnRetrieve, so retrieve-time processing sees the unmasked
        /// value.
        /// </summary>
        public TValueType GetByKey<TValueType>(string userId, string key, bool mask) where TValueType : IValue {
            //If we didn't find by that in DB, then return it as NULL;
            KeyValue keyValue = GetByField(userId, kv => kv.Key == key);
            if (keyValue == null) {
                return default(TValueType);
            }

            //Otherwise we found it, so parse it and return it to caller.
            IValue value = keyValue.Value != null ? keyValue.Value.ParseJson<TValueType>() : default(TValueType);

            //If the value is not NULL, let it know it was retrieved
            value?.OnRetrieve();

            //Are we to mask this value?
            if (mask) {
                value = value?.Mask();
            }

            //Everything is good, cast to type and return
            return (TValueType) value;
        }

        /// <summary>
        /// Only predefined keys are reparsed, masked and re-serialized. Any other key comes back
        /// with its stored Value untouched, whatever mask is.
        /// </summary>
        public KeyValue GetByKey(string userId, string key, bool mask) {
            //If we didn't find by that in DB, then return it as NULL;
            KeyValue keyValue = GetByField(userId, kv => kv.Key == key);
            if (keyValue == null) {
                return null;
            }

            //Otherwise we found it but the user wants to get it in its raw form so return it without parsing.
            //The key may not be one of our predefined keys and in that case, just return the raw value as-is.
            if (!_predefinedKeys.ContainsKey(key)) return keyValue;

            // For a stored null value the parser yields null, so the calls below skip it.
            IValue value = _predefinedKeys[key].Invoke(keyValue.Value);
            value?.OnRetrieve();

            //Are we to mask this value?
            if (mask) {
                value = value?.Mask();
            }

            //Everything is good, return raw form
            keyValue.Value = value?.ToJson();
            return keyValue;
        }

        /// <summary>
        /// Each read builds a new wrapper over GetIndex/SetIndex. Reading an index registers that
        /// key with a null handler, and "+=" through the wrapper combines the new handler with it.
        /// </summary>
        public IndexedProperty<string, EventHandler<KeyValue>> OnChange {
            get => new IndexedProperty<string, EventHandler<KeyValue>>(GetIndex, SetIndex);
        }

        /// <summary>
        /// Only predefined keys raise OnKeyValueChange here. Raw keys are stored without
        /// notification.
        /// </summary>
        public KeyValue SetByKey(string userId, string key, string value) {
            KeyValue keyValue = new KeyValue
            {
                Key = key,
                Value = value
            };

            //The key may not be one of our predefined keys and in that case, just store the raw value as-is.
            if (!_predefinedKeys.ContainsKey(key)) {
                return Update(userId, keyValue);
            }

            //Otherwise parse the value of the predefined key and let it prepare for the update.
            IValue anon = _predefinedKeys[key].Invoke(keyValue.Value);
            // OnUpdate runs before serialization, so whatever it changes is what gets persisted.
            anon.OnUpdate();

            //Store it
            keyValue.Value = anon.ToJson();
            KeyValue updatedKeyValue = Update(userId, keyValue);

            //Send notification of change
            OnKeyValueChange(updatedKeyValue);

            return updatedKeyValue;
        }

        public KeyValue<TValueType> SetByKey<TValueType>(string userId, string key, TValueType value) where TValueType : IValue {
            // Unlike the string overload, this one always notifies, for any key. The returned
            // value is parsed back from what Update stored and passed through OnRetrieve but never
            // masked.
            value.OnUpdate();

            KeyValue keyValue = new KeyValue {
                Key = key,
                Value = value.ToJson()
            };

            //Store it
            KeyValue kv = Update(userId, keyValue);

            //Deserialize the value and return the value as a KeyValue type
            TValueType deserializedValue = kv.Value.ParseJson<TValueType>();
            deserializedValue.OnRetrieve();
            KeyValue<TValueType> returnType = new KeyValue<TValueType> {
                Key = keyValue.Key,
                Value = deserializedValue
            };

            //Send notification of change
            OnKeyValueChange(kv);

            return returnType;
        }

        /// <summary>
        /// Copy naming: "Bob" becomes "Bob - Copy"; if that is taken, "Bob - Copy (1)", then "(2)",
        /// and so on. The match against existing keys is exact and case-sensitive.
        /// </summary>
        protected override KeyValue CloneUpdates(string userId, ref KeyValue entity) {
            IList<KeyValue> list = GetAll(userId);
            //Automatically assume we will add a copy suffix to our name of pasted policy
            string oldTitle = entity.Key;

            //First determine our new title.  If name is in use, really it will only happen once, we simply increment and lets go.
            //This while loop is just for the case when a user may have copied and renamed to "Bob - Copy", but the title is already in use
            //and a second copy appended the suffix of "Bob - Copy (1)", keep looping until we determine we found a unique one.
            string newTitle = $"{oldTitle} - Copy{""}";
            int count = 1;
            while (list.FirstOrDefault(x => x.Key == newTitle) != null) {
                //This will keep looping and incrementing suffix until we find an open title for pasted name
                newTitle = $"{oldTitle} - Copy{$" ({count})"}";
                count++;
            }

            //Set our name
            entity.Key = newTitle;

            return entity;
        }

        protected override string FriendlyName(KeyValue entity) {
            return entity.Key;
        }

        protected override void ScrubEntity(KeyValue entity) {
            entity.Key = entity.Key.Trim();
        }

        /// <summary>
        /// Steps run in order: permission check, trim, validate, PreUpdate, upsert by key.
        /// Validation errors are logged and then raised together as one exception, and nothing is
        /// written.
        /// </summary>
        public override KeyValue Update(string userId, KeyValue entity) {
            if (entity == null) throw new ArgumentNullException(Res.WmNoConfigurationProvided);

            //Check write permissions
            CheckWritePermissions(userId, entity);

            //Scrub it
            ScrubEntity(entity);

            //Validate our entity
            IList<string> errors = Validate(entity);
            if (errors.Count > 0) {
                LogManager.Info("Entity failed to save: KeyValue");
                LogManager.Info("Exceptions: ");
                foreach (string error in errors) LogManager.Info("# " + error);
            }

            if (errors.Count > 0) throw new EntityValidationException(Res.EntityInvalid.F("KeyValue"), errors);

            //Run the pre-update processing
            entity = PreUpdate(entity);

            //Upsert the key value record
            ProuDatabaseManager.SetKeyValue(entity.Key, entity.Value, userId);

            //Return with the modified entity post update
            return entity;
        }

        protected override IList<string> Validate(KeyValue entity) {
            List<string> errors = new List<string>();

            //Name is required
            if (entity.Key.IsEmpty()) {
                errors.Add("Invalid key.");
            }

            // The reserved prefixes are matched case-insensitively, so they are rejected even
            // before the lowercase pattern check.
            if (entity.Key.StartsWith("global-settings", StringComparison.CurrentCultureIgnoreCase)) {
                errors.Add(@"Key cannot contain reserved word.");
            }

            if (entity.Key.StartsWith("local-settings", StringComparison.CurrentCultureIgnoreCase)) {
                errors.Add(@"Key cannot contain reserved word.");
            }

            if (!_keyPattern.IsMatch(entity.Key)) {
                errors.Add(@"Keys may only contain lowercase alpha characters and dashes. Do not begin and/or end keys with a dash.  Good: 'hello-world', Bad: 'HelloWorld, 'hello world'");
            }

            //Enforce ensuring that no other object exists with the same key, and not this exact object
            //because our current entity will already exist in database with same key and will find itself.
            string find = entity.Key.ToLower();
            KeyValue other = ProuDatabaseManager.GetByField<KeyValue>(c => c.Key.ToLower() == find);
            if (other != null && other.Key != entity.Key)
                errors.Add($"'{other.Key}' already exists.");

            //Return errors if any exist
            return errors;
        }

        /// <summary>
        /// Reading an unknown key inserts a null entry for it. "+=" through OnChange combines the new
        /// handler with what this returns, and SetIndex then stores the result.
        /// </summary>
        private EventHandler<KeyValue> GetIndex(string key) {
            if (_keyValueChange.ContainsKey(key)) return _keyValueChange[key];

            _keyValueChange.Add(key, null);
            return null;
        }

        private void OnKeyValueChange(KeyValue keyValue) {
            if (_keyValueChange.ContainsKey(keyValue.Key)) {
                _keyValueChange[keyValue.Key]?.Invoke(this, keyValue);
            }
        }

        private void SetIndex(string key, EventHandler<KeyValue> value) {
            // Stores the given handler as is. "+=" through OnChange has already combined it with
            // any handler stored for the key.
            _keyValueChange[key] = value;
        }
    }

    #endregion
}
